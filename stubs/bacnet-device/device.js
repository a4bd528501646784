// Stand-in for a real BACnet/IP device, for the Site Auditor's tests and trial runs on
// loopback. It is not part of the product. It holds a small object table (a Device object
// and one analog/binary/multi-state object of each kind) and answers Who-Is, Who-Has,
// ReadProperty, ReadPropertyMultiple, WriteProperty and SubscribeCOV from that table, and BBMD requests with a NAK.
// It sends nothing to any address outside 127.0.0.0/8.
'use strict';
const dgram = require('dgram');
const { EventEmitter } = require('events');
const bacnet = require('@bacnet-js/client');
const bvlc = require('@bacnet-js/client/dist/lib/bvlc');
const npdu = require('@bacnet-js/client/dist/lib/npdu');
const apdu = require('@bacnet-js/client/dist/lib/apdu');
const services = require('@bacnet-js/client/dist/lib/services');
const Client = bacnet.default;
const { ObjectType: O, PropertyIdentifier: P, ApplicationTag: T, ErrorClass: EC, ErrorCode: E,
  ConfirmedServiceChoice: CS, PduType, RejectReason, AbortReason, BvlcResultPurpose: BV,
  NpduControlBit, Segmentation, EngineeringUnits: U, ASN1_ARRAY_ALL: ALL, ASN1_MAX_INSTANCE } = bacnet;

// ---- command line
const opt = { address: '0.0.0.0', port: '47808', instance: '389001', name: '', broadcast: '127.255.255.255', vendor: '999', clockoffset: '0' };
const argv = process.argv.slice(2);
for (let i = 0; i < argv.length; i++) {
  const m = /^--([a-z]+)(?:=(.*))?$/.exec(argv[i]);
  if (!m || !(m[1] in opt)) die(`unknown option ${argv[i]}`);
  opt[m[1]] = m[2] !== undefined ? m[2] : argv[++i];
  if (opt[m[1]] === undefined) die(`option --${m[1]} needs a value`);
}
const port = +opt.port, instance = +opt.instance, vendor = +opt.vendor, clockOffset = +opt.clockoffset;
if (!(port > 0 && port < 65536)) die('bad --port');
if (!(instance >= 0 && instance < ASN1_MAX_INSTANCE)) die('bad --instance');
if (!(vendor >= 0 && vendor <= 0xffff)) die('bad --vendor');
if (!Number.isFinite(clockOffset)) die('bad --clockoffset');
const [bcHost, bcPort = String(port)] = opt.broadcast.split(':');
if (!isLoopback(bcHost) || !(+bcPort > 0 && +bcPort < 65536)) die('--broadcast must be a 127.x.x.x address (optionally :port)');
const broadcast = `${bcHost}:${bcPort}`;

function die(msg) { console.error(`device.js: ${msg}`); process.exit(2); }
function isLoopback(host) { return /^127\.\d{1,3}\.\d{1,3}\.\d{1,3}$/.test(host); }

// ---- UDP transport handed to the library: always reports "ip:port", sends only to loopback,
// rejects confirmed services this device does not execute (the library would drop some silently)
// and aborts a reply that does not fit the requester's max-APDU (no segmentation).
const HANDLED = { [CS.SUBSCRIBE_COV]: 'SubscribeCov', [CS.READ_PROPERTY]: 'ReadProperty',
  [CS.READ_PROPERTY_MULTIPLE]: 'ReadPropertyMultiple', [CS.WRITE_PROPERTY]: 'WriteProperty' };
const MAX_APDU = [50, 128, 206, 480, 1024, 1476];
const norm = (addr) => { const [h, p] = addr.split(':'); return `${h}:${+p || 47808}`; };
const BBMD_NAK = { [BV.WRITE_BROADCAST_DISTRIBUTION_TABLE]: 0x10, [BV.READ_BROADCAST_DISTRIBUTION_TABLE]: 0x20,
  [BV.REGISTER_FOREIGN_DEVICE]: 0x30, [BV.READ_FOREIGN_DEVICE_TABLE]: 0x40, [BV.DELETE_FOREIGN_DEVICE_TABLE_ENTRY]: 0x50,
  [BV.DISTRIBUTE_BROADCAST_TO_NETWORK]: 0x60 };
class LoopbackTransport extends EventEmitter {
  constructor() {
    super();
    this.limit = new Map();   // requester "ip:port" -> max APDU it accepts
    this.sock = dgram.createSocket({ type: 'udp4', reuseAddr: false });
    this.sock.on('message', (msg, r) => { if (!this.refuse(msg, r)) this.emit('message', msg, `${r.address}:${r.port}`); });
    this.sock.on('listening', () => { this.sock.setBroadcast(true); this.emit('listening', this.sock.address()); });
    this.sock.on('error', (e) => this.emit('error', e));
    this.sock.on('close', () => this.emit('close'));
  }
  getBroadcastAddress() { return broadcast; }
  getMaxPayload() { return 4096; }   // scratch buffer size only; replies over the limit are aborted in send()
  open() { this.sock.bind(port, opt.address); }
  close() { this.sock.close(); }
  send(buf, len, receiver) {
    const to = norm(receiver || broadcast), [host, p] = to.split(':');
    if (!isLoopback(host)) return console.error(`device.js: not sending to non-loopback ${host}`);
    const n = npdu.decode(buf, 4), off = 4 + n.len;
    if ((buf[off] & 0xf0) === PduType.COMPLEX_ACK && len - off > (this.limit.get(to) || 1476)) {
      return this.answer(PduType.ABORT | 1, buf[off + 1], AbortReason.SEGMENTATION_NOT_SUPPORTED, n.destination, to);
    }
    this.sock.send(buf, 0, len, +p, host);
  }
  answer(type, invokeId, reason, dest, to) {   // Reject or Abort PDU
    const out = { buffer: Buffer.alloc(64), offset: 4 };
    npdu.encode(out, 0, dest);
    apdu.encodeAbort(out, type, invokeId, reason);
    bvlc.encode(out.buffer, BV.ORIGINAL_UNICAST_NPDU, out.offset);
    this.send(out.buffer, out.offset, to);
  }
  refuse(msg, r) {   // true if answered here (BBMD requests, unknown service, bad encoding, segmented request)
    try {
      const b = bvlc.decode(msg, 0);
      if (b && b.func in BBMD_NAK) {   // not a BBMD: BVLC-Result NAK (Annex J.2)
        if (isLoopback(r.address)) this.sock.send(Buffer.from([0x81, BV.BVLC_RESULT, 0, 6, 0, BBMD_NAK[b.func]]), r.port, r.address);
        return true;
      }
      if (!b || ![BV.ORIGINAL_UNICAST_NPDU, BV.ORIGINAL_BROADCAST_NPDU, BV.FORWARDED_NPDU].includes(b.func)) return false;
      const n = npdu.decode(msg, b.len);
      if (!n || n.funct & NpduControlBit.NETWORK_LAYER_MESSAGE) return false;
      const off = b.len + n.len, from = norm(b.originatingIP || `${r.address}:${r.port}`);
      if ((msg[off] & 0xf0) !== PduType.CONFIRMED_REQUEST) return false;
      const a = apdu.decodeConfirmedServiceRequest(msg, off);
      this.limit.set(from, MAX_APDU[a.maxApdu] || 1476);
      if (msg[off] & 0x08) this.answer(PduType.ABORT | 1, a.invokeId, AbortReason.SEGMENTATION_NOT_SUPPORTED, n.source, from);
      else if (!HANDLED[a.service]) this.answer(PduType.REJECT, a.invokeId, RejectReason.UNRECOGNIZED_SERVICE, n.source, from);
      else if (!services[HANDLED[a.service]].decode(msg, off + a.len, msg.length - off - a.len)) {
        this.answer(PduType.REJECT, a.invokeId, RejectReason.INVALID_TAG, n.source, from);
      } else return false;
    } catch (e) { return false; }
    return true;
  }
}

// ---- object table
const v = (type, value) => ({ type, value });
const uns = (x) => v(T.UNSIGNED_INTEGER, x), enm = (x) => v(T.ENUMERATED, x);
const str = (x) => v(T.CHARACTER_STRING, x), bool = (x) => v(T.BOOLEAN, x), oid = (o) => v(T.OBJECTIDENTIFIER, { type: o.type, instance: o.instance });
function bits(n, set) {   // BACnet bit string of n bits with the given bit numbers set
  const value = new Array(Math.ceil(n / 8)).fill(0);
  for (const i of set) value[i >> 3] |= 1 << (i & 7);
  return v(T.BIT_STRING, { bitsUsed: n, value });
}
const KIND = {   // tag of present-value; commandable; binary or multi-state
  [O.ANALOG_INPUT]: { tag: T.REAL }, [O.ANALOG_OUTPUT]: { tag: T.REAL, cmd: 1 }, [O.ANALOG_VALUE]: { tag: T.REAL, cmd: 1 },
  [O.BINARY_INPUT]: { tag: T.ENUMERATED, bin: 1 }, [O.BINARY_OUTPUT]: { tag: T.ENUMERATED, bin: 1, cmd: 1 },
  [O.BINARY_VALUE]: { tag: T.ENUMERATED, bin: 1, cmd: 1 }, [O.MULTI_STATE_INPUT]: { tag: T.UNSIGNED_INTEGER, ms: 1 },
  [O.MULTI_STATE_VALUE]: { tag: T.UNSIGNED_INTEGER, ms: 1, cmd: 1 },
};
function point(type, name, init, extra) {
  const o = { type, instance: 1, name, description: `stub ${name}`, oos: false, ...extra };
  if (KIND[type].cmd) { o.pa = new Array(16).fill(null); o.rd = init; } else o.pv = init;
  return o;
}
const device = { type: O.DEVICE, instance, name: opt.name || `Stub Device ${instance}`, description: 'BACnet/IP stand-in device for tests',
  location: 'loopback', dbRevision: 1 };
const objects = [device,
  point(O.ANALOG_INPUT, 'Zone Temp', 21.5, { units: U.DEGREES_CELSIUS }),
  point(O.ANALOG_OUTPUT, 'Damper Command', 0, { units: U.PERCENT }),
  point(O.ANALOG_VALUE, 'Zone Setpoint', 22, { units: U.DEGREES_CELSIUS }),
  point(O.BINARY_INPUT, 'Fan Status', 0), point(O.BINARY_OUTPUT, 'Fan Command', 0), point(O.BINARY_VALUE, 'Occupied', 0),
  point(O.MULTI_STATE_INPUT, 'Operating Mode', 1, { states: ['Off', 'Heat', 'Cool'] }),
  point(O.MULTI_STATE_VALUE, 'Occupancy Mode', 1, { states: ['Unoccupied', 'Occupied', 'Standby'] }),
];
const ARRAYS = new Set([P.OBJECT_LIST, P.PRIORITY_ARRAY, P.STATE_TEXT, P.PROPERTY_LIST]);

function propsOf(o) {   // [required, optional]
  if (o.type === O.DEVICE) return [[P.OBJECT_IDENTIFIER, P.OBJECT_NAME, P.OBJECT_TYPE, P.SYSTEM_STATUS, P.VENDOR_NAME,
    P.VENDOR_IDENTIFIER, P.MODEL_NAME, P.FIRMWARE_REVISION, P.APPLICATION_SOFTWARE_VERSION, P.PROTOCOL_VERSION,
    P.PROTOCOL_REVISION, P.PROTOCOL_SERVICES_SUPPORTED, P.PROTOCOL_OBJECT_TYPES_SUPPORTED, P.OBJECT_LIST,
    P.MAX_APDU_LENGTH_ACCEPTED, P.SEGMENTATION_SUPPORTED, P.APDU_TIMEOUT, P.NUMBER_OF_APDU_RETRIES,
    P.DEVICE_ADDRESS_BINDING, P.DATABASE_REVISION, P.PROPERTY_LIST], [P.LOCATION, P.DESCRIPTION, P.LOCAL_DATE, P.LOCAL_TIME]];
  const k = KIND[o.type];
  return [[P.OBJECT_IDENTIFIER, P.OBJECT_NAME, P.OBJECT_TYPE, P.PRESENT_VALUE, P.STATUS_FLAGS, P.EVENT_STATE, P.OUT_OF_SERVICE,
    ...(k.bin || k.ms ? [] : [P.UNITS]), ...(k.ms ? [P.NUMBER_OF_STATES] : []),
    ...(k.bin && o.type !== O.BINARY_VALUE ? [P.POLARITY] : []), ...(k.cmd ? [P.PRIORITY_ARRAY, P.RELINQUISH_DEFAULT] : []),
    P.PROPERTY_LIST], [P.DESCRIPTION, ...(k.ms ? [P.STATE_TEXT] : [])]];
}
const clock = () => new Date(Date.now() + clockOffset * 1000);   // this machine's clock, --clockoffset seconds ahead
const presentValue = (o) => (o.pa ? o.pa.find((x) => x !== null) ?? o.rd : o.pv);

class BacError { constructor(cls, code) { this.cls = cls; this.code = code; } }
const fail = (cls, code) => { throw new BacError(cls, code); };
function find(id) {   // device instance 4194303 means "this device"
  const o = objects.find((x) => x.type === id.type && (x.instance === id.instance || (x === device && id.instance === ASN1_MAX_INSTANCE)));
  return o || fail(EC.OBJECT, E.UNKNOWN_OBJECT);
}
function value(o, pid) {
  const [req, optl] = propsOf(o);
  if (!req.includes(pid) && !optl.includes(pid)) fail(EC.PROPERTY, E.UNKNOWN_PROPERTY);
  const tag = KIND[o.type] && KIND[o.type].tag;
  switch (pid) {
    case P.OBJECT_IDENTIFIER: return [oid(o)];
    case P.OBJECT_NAME: return [str(o.name)];
    case P.OBJECT_TYPE: return [enm(o.type)];
    case P.DESCRIPTION: return [str(o.description)];
    case P.PROPERTY_LIST: return [...req, ...optl].filter((p) => ![P.OBJECT_IDENTIFIER, P.OBJECT_NAME, P.OBJECT_TYPE, P.PROPERTY_LIST].includes(p)).map(enm);
    case P.SYSTEM_STATUS: return [enm(0)];   // operational
    case P.VENDOR_NAME: return [str('Stub Vendor')];
    case P.VENDOR_IDENTIFIER: return [uns(vendor)];
    case P.MODEL_NAME: return [str('bacnet-device stub')];
    case P.FIRMWARE_REVISION: return [str('1.0')];
    case P.APPLICATION_SOFTWARE_VERSION: return [str('device.js 1.0')];
    case P.LOCATION: return [str(o.location)];
    case P.PROTOCOL_VERSION: return [uns(1)];
    case P.PROTOCOL_REVISION: return [uns(14)];
    case P.PROTOCOL_SERVICES_SUPPORTED: return [bits(41, [5, 12, 14, 15, 26, 27, 33, 34])];
    case P.PROTOCOL_OBJECT_TYPES_SUPPORTED: return [bits(55, objects.map((x) => x.type))];
    case P.OBJECT_LIST: return objects.map(oid);
    case P.MAX_APDU_LENGTH_ACCEPTED: return [uns(1476)];
    case P.SEGMENTATION_SUPPORTED: return [enm(Segmentation.NO_SEGMENTATION)];
    case P.APDU_TIMEOUT: return [uns(3000)];
    case P.NUMBER_OF_APDU_RETRIES: return [uns(3)];
    case P.DEVICE_ADDRESS_BINDING: return [];
    case P.DATABASE_REVISION: return [uns(o.dbRevision)];
    case P.LOCAL_DATE: return [v(T.DATE, clock())];
    case P.LOCAL_TIME: return [v(T.TIME, clock())];
    case P.PRESENT_VALUE: return [v(tag, presentValue(o))];
    case P.STATUS_FLAGS: return [bits(4, o.oos ? [3] : [])];   // in-alarm, fault, overridden, out-of-service
    case P.EVENT_STATE: return [enm(0)];
    case P.OUT_OF_SERVICE: return [bool(o.oos)];
    case P.UNITS: return [enm(o.units)];
    case P.POLARITY: return [enm(0)];
    case P.NUMBER_OF_STATES: return [uns(o.states.length)];
    case P.STATE_TEXT: return o.states.map(str);
    case P.PRIORITY_ARRAY: return o.pa.map((x) => (x === null ? v(T.NULL, null) : v(tag, x)));
    case P.RELINQUISH_DEFAULT: return [v(tag, o.rd)];
  }
  return fail(EC.PROPERTY, E.UNKNOWN_PROPERTY);
}
function read(o, pid, index = ALL) {
  const val = value(o, pid);
  if (index === ALL) return val;
  if (!ARRAYS.has(pid)) fail(EC.PROPERTY, E.PROPERTY_IS_NOT_AN_ARRAY);
  if (index === 0) return [uns(val.length)];
  return index <= val.length ? [val[index - 1]] : fail(EC.PROPERTY, E.INVALID_ARRAY_INDEX);
}
function write(o, pid, index, vals, prio) {
  value(o, pid);   // unknown-property check
  if (index !== ALL) fail(EC.PROPERTY, ARRAYS.has(pid) ? E.WRITE_ACCESS_DENIED : E.PROPERTY_IS_NOT_AN_ARRAY);
  const x = vals.length === 1 ? vals[0] : {}, k = KIND[o.type] || {};
  const want = (tag) => { if (x.type !== tag) fail(EC.PROPERTY, E.INVALID_DATA_TYPE); };
  const inRange = () => {
    const ok = k.bin ? x.value === 0 || x.value === 1 : k.ms ? x.value >= 1 && x.value <= o.states.length : Number.isFinite(x.value);
    if (!ok) fail(EC.PROPERTY, E.VALUE_OUT_OF_RANGE);
  };
  if (pid === P.OBJECT_NAME) {
    want(T.CHARACTER_STRING);
    if (!x.value) fail(EC.PROPERTY, E.VALUE_OUT_OF_RANGE);
    if (objects.some((y) => y !== o && y.name === x.value)) fail(EC.PROPERTY, E.DUPLICATE_NAME);
    o.name = x.value; device.dbRevision++;
  } else if (pid === P.DESCRIPTION) { want(T.CHARACTER_STRING); o.description = x.value; }
  else if (pid === P.OUT_OF_SERVICE) { want(T.BOOLEAN); o.oos = x.value; }
  else if (pid === P.PRESENT_VALUE && o.pa) {
    if (prio === 6) fail(EC.PROPERTY, E.WRITE_ACCESS_DENIED);   // reserved for minimum on/off
    if (x.type === T.NULL) o.pa[prio - 1] = null;
    else { want(k.tag); inRange(); o.pa[prio - 1] = x.value; }
  } else if (pid === P.PRESENT_VALUE && o.oos) { want(k.tag); inRange(); o.pv = x.value; }
  else fail(EC.PROPERTY, E.WRITE_ACCESS_DENIED);
}

// ---- services
const client = new Client({ transport: new LoopbackTransport(), apduTimeout: 3000 });
const to = (h) => ({ address: h.sender.forwardedFrom || h.sender.address, net: h.sender.net, adr: h.sender.adr });
const inRange = (p) => (p.lowLimit === undefined || p.lowLimit <= instance) && (p.highLimit === undefined || instance <= p.highLimit);
function guard(service, fn) {   // run a handler; a BacError becomes an Error PDU
  return (c) => {
    try { fn(c); } catch (e) {
      if (e instanceof BacError && c.invokeId !== undefined) client.errorResponse(to(c.header), service, c.invokeId, e.cls, e.code);
      else console.error('device.js:', e);
    }
  };
}
function iAm(receiver) {   // receiver null = broadcast
  const buf = { buffer: Buffer.alloc(64), offset: 4 };
  npdu.encode(buf, 0, receiver);
  apdu.encodeUnconfirmedServiceRequest(buf, PduType.UNCONFIRMED_REQUEST, bacnet.UnconfirmedServiceChoice.I_AM);
  services.IAm.encode(buf, instance, 1476, Segmentation.NO_SEGMENTATION, vendor);
  client.sendBvlc(receiver, buf);
}
client.on('whoIs', guard(0, (c) => { if (inRange(c.payload)) iAm(to(c.header)); }));
client.on('whoHas', guard(0, (c) => {
  const p = c.payload;
  const o = objects.find((x) => (p.objectId ? x.type === p.objectId.type && x.instance === p.objectId.instance : x.name === p.objectName));
  if (o && inRange(p)) client.iHaveResponse(to(c.header), { type: O.DEVICE, instance }, { type: o.type, instance: o.instance }, o.name);
}));
client.on('readProperty', guard(CS.READ_PROPERTY, (c) => {
  const { objectId, property } = c.payload, o = find(objectId);
  client.readPropertyResponse(to(c.header), c.invokeId, { type: o.type, instance: o.instance }, property, read(o, property.id, property.index));
}));
client.on('readPropertyMultiple', guard(CS.READ_PROPERTY_MULTIPLE, (c) => {
  const result = c.payload.properties.map((spec) => {
    let o, err;
    try { o = find(spec.objectId); } catch (e) { err = e; }
    const values = [];
    for (const ref of spec.properties) {
      const [req, optl] = o ? propsOf(o) : [[], []];
      const ids = { [P.ALL]: [...req, ...optl], [P.REQUIRED]: req, [P.OPTIONAL]: optl }[ref.id];
      for (const id of (o && ids) || [ref.id]) {
        const property = { id, index: ids ? ALL : ref.index };
        try { if (err) throw err; values.push({ property, value: read(o, id, property.index) }); } catch (e) {
          if (!(e instanceof BacError)) throw e;
          values.push({ property, value: [{ value: { type: 'BacnetError', errorClass: e.cls, errorCode: e.code } }] });
        }
      }
    }
    return { objectId: o ? { type: o.type, instance: o.instance } : spec.objectId, values };
  });
  client.readPropertyMultipleResponse(to(c.header), c.invokeId, result);
}));
client.on('writeProperty', guard(CS.WRITE_PROPERTY, (c) => {
  const { objectId, value: w } = c.payload, o = find(objectId);
  const before = covState(o);
  write(o, w.property.id, w.property.index, w.value, w.priority);
  client.simpleAckResponse(to(c.header), CS.WRITE_PROPERTY, c.invokeId);
  if (KIND[o.type] && covState(o) !== before) for (const s of subscriptions()) if (s.obj === o) notify(s);
}));

// COV: subscriptions on points; notifications carry present-value and status-flags
let subs = [];
const subscriptions = () => (subs = subs.filter((s) => !s.expires || s.expires > Date.now()));
const covState = (o) => (KIND[o.type] ? JSON.stringify([presentValue(o), o.oos]) : '');
client.on('subscribeCov', guard(CS.SUBSCRIBE_COV, (c) => {
  const p = c.payload, o = find(p.monitoredObjectId), dest = to(c.header);
  if (!KIND[o.type]) fail(EC.OBJECT, E.OPTIONAL_FUNCTIONALITY_NOT_SUPPORTED);
  const same = (s) => s.obj === o && s.pid === p.subscriberProcessId && s.to.address === dest.address;
  subs = subscriptions().filter((s) => !same(s));
  let sub;
  if (!p.cancellationRequest) {
    sub = { obj: o, pid: p.subscriberProcessId, to: dest, confirmed: p.issueConfirmedNotifications, expires: p.lifetime ? Date.now() + p.lifetime * 1000 : 0 };
    subs.push(sub);
  }
  client.simpleAckResponse(dest, CS.SUBSCRIBE_COV, c.invokeId);
  if (sub) setImmediate(() => notify(sub));   // initial notification
}));
function notify(s) {
  const left = s.expires ? Math.max(1, Math.round((s.expires - Date.now()) / 1000)) : 0;
  const id = { type: s.obj.type, instance: s.obj.instance };
  const values = [P.PRESENT_VALUE, P.STATUS_FLAGS].map((pid) => ({ property: { id: pid }, value: read(s.obj, pid) }));
  if (!s.confirmed) return client.unconfirmedCOVNotification(s.to, s.pid, instance, id, left, values);
  client.confirmedCOVNotification(s.to, id, s.pid, instance, left, values)
    .catch((e) => console.error(`device.js: confirmed COV notification to ${s.to.address}: ${e.message}`));
}

// ---- start and stop
client.on('error', (e) => { console.error(`device.js: ${e.message}`); process.exit(1); });
client.on('listening', () => {
  iAm(null);   // one unsolicited I-Am, broadcast
  console.log(`listening ${opt.address}:${port} device ${instance}`);
});
const stop = () => { client.close(); process.exit(0); };
process.on('SIGTERM', stop);
process.on('SIGINT', stop);
