using System;
using System.Collections.Generic;
using System.Linq;
using BACnetLibrary;
using Diagnostics;
using Reporters;
using static BACnetLibrary.BACnetEnums;

namespace DiagnosticSupport
{
    /// <summary>
    /// The helpers of the change of value and alarm diagnostics, written from their callers
    /// </summary>
    public partial class DiagnosticNew
    {
        /// <summary>
        /// The COV subscriptions this diagnostic has made and not cancelled: monitored object and subscriber process
        /// </summary>
        readonly List<Tuple<BACnetDatatypeObjectIdentifier, uint>> covSubscriptions = new List<Tuple<BACnetDatatypeObjectIdentifier, uint>>();

        /// <summary>
        /// The device's Notification_Fail_Time (device settings), in seconds
        /// </summary>
        public uint notificationFailTime
        {
            // Falls back to 10 seconds when there is no device or it has no device parameters.
            get { return device?.deviceParameters?.notificationFailTime ?? 10; }
        }

        /// <summary>
        /// Sends a SubscribeCOV for the object (lifetime null or 0: indefinite) and returns its invoke ID; the subscription is
        /// remembered for ClearCOVtable
        /// </summary>
        public byte SendCOVsubscription(BACnetDatatypeObjectIdentifier objectID, uint processId, bool confirmed, int? lifetimeSeconds = null)
        {
            BACnetOutPacket op = new BACnetOutPacket(device);
            op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV);
            op.SetObjectID(objectID);
            op.SetAckProcessID(processId);
            op.SetConfirmedNotifications(confirmed);
            // A negative lifetime is clamped as well: -5 becomes 0 (indefinite), and 600 stays
            // 600.
            op.SetLifetimeSeconds((uint)Math.Max(0, lifetimeSeconds ?? 0));
            // The lock guards covSubscriptions against ClearCOVtable's copy. The same object and
            // process pair replaces its old entry, so each pair is recorded once.
            lock (covSubscriptions)
            {
                covSubscriptions.RemoveAll(s => s.Item1.Equals(objectID) && s.Item2 == processId);
                covSubscriptions.Add(Tuple.Create(objectID, processId));
            }
            return op.EncodeAndSendConfirmedServicePacket();
        }

        /// <summary>
        /// Sends a SubscribeCOV cancellation (no confirmed flag, no lifetime) and returns its invoke ID
        /// </summary>
        public byte SendCOVcancelSubscription(BACnetDatatypeObjectIdentifier objectID, uint processId)
        {
            BACnetOutPacket op = new BACnetOutPacket(device);
            op.SetApplicationMessageFunction(APDUConfirmedService.CONFIRMED_SERVICE.SUBSCRIBE_COV);
            op.SetObjectID(objectID);
            op.SetAckProcessID(processId);
            lock (covSubscriptions)
            {
                // The record is dropped before the request goes out, whatever the device answers.
                covSubscriptions.RemoveAll(s => s.Item1.Equals(objectID) && s.Item2 == processId);
            }
            return op.EncodeAndSendConfirmedServicePacket();
        }

        /// <summary>
        /// Cancels the COV subscriptions this diagnostic made, waits out a notification still on its way and empties the incoming queue
        /// </summary>
        public void ClearCOVtable()
        {
            List<Tuple<BACnetDatatypeObjectIdentifier, uint>> subs;
            lock (covSubscriptions)
            {
                // Works on a copy because SendCOVcancelSubscription removes entries from
                // covSubscriptions. Enumerating the list itself while it changes would throw.
                subs = new List<Tuple<BACnetDatatypeObjectIdentifier, uint>>(covSubscriptions);
            }
            foreach (Tuple<BACnetDatatypeObjectIdentifier, uint> s in subs)
            {
                Diagnostic.Log(string.Format("Cancelling the COV subscription to {0}, process {1}", s.Item1, s.Item2));
                byte invokeID = SendCOVcancelSubscription(s.Item1, s.Item2);
                // A refusal or no answer is only logged. The subscription has already been
                // forgotten either way.
                RespType resp = WaitForResponse(5000, true, false, true, invokeID);
                if (!(resp is RespTypeSimpleAck))
                {
                    Diagnostic.Log("    The cancellation was answered with " + resp);
                }
            }
            // Emptied last, so notifications that arrive during the cancellations are not picked
            // up by the next step.
            ClearIncomingPacketQueue();
        }

        /// <summary>
        /// Points the Notification Class at us: its Recipient_List gets one destination, the recipient with process 88, confirmed
        /// or not, written whole or (usingAddList) added with AddListElement. False (with the reason logged) if the device refuses.
        /// </summary>
        public bool NotifyUs(BO_NotificationClass notificationClass, BACnetRecipient recipient, bool confirmed, bool usingAddList)
        {
            // Returns false for a null class or recipient, without logging.
            if (notificationClass == null || recipient == null) return false;
            // A class with no parent device is tied to this diagnostic's device before it is
            // written to.
            if (notificationClass.parentDevice == null) notificationClass.parentDevice = device;
            BACnetDestination destination = new BACnetDestination(recipient, 88, confirmed);
            RespType resp;
            // AddListElement keeps the existing destinations and adds ours. The other path
            // replaces the whole Recipient_List with ours alone.
            if (usingAddList)
            {
                resp = notificationClass.AddListElement(PROPERTY_ID.PROP_RECIPIENT_LIST, destination);
            }
            else
            {
                BACnetPropertyRecipientList recipients = new BACnetPropertyRecipientList();
                recipients.values.Add(destination);
                // The current Recipient_List is shelved before it is overwritten whole.
                notificationClass.ShelveProperty(PROPERTY_ID.PROP_RECIPIENT_LIST, true, "tpde01146");
                resp = notificationClass.WritePropertyResp(recipients);
            }
            if (!(resp is RespTypeSimpleAck))
            {
                Diagnostic.Log(string.Format("Could not point {0} at {1}: {2}", notificationClass, recipient, resp));
                return false;
            }
            return true;
        }

        /// <summary>
        /// Keeps a property value (its parentBACnetObject says whose) to put back with RestoreOriginalValues
        /// </summary>
        public void SaveOriginalValue(List<BACnetProperty> list, BACnetProperty property)
        {
            if (property == null) return;
            // Here the last save wins, unlike SaveOriginalPropertyValue: an earlier entry for the
            // same object and property is replaced.
            list.RemoveAll(p => p.parentBACnetObject == property.parentBACnetObject && p.propertyID == property.propertyID);
            list.Add(property);
        }

        /// <summary>
        /// True if the two values are within 0.1% (or 0.01 absolute) of each other
        /// </summary>
        public bool CloseEnough(double a, double b)
        {
            // The tolerance comes from b only, so the test is not symmetric. With b = 1000 the
            // tolerance is 1.0, and with b = 5 it is 0.01. CloseEnough(1000, 999) is false (1 >
            // 0.999), but CloseEnough(999, 1000) is true.
            return Math.Abs(a - b) <= Math.Max(0.01, Math.Abs(b) * 0.001);
        }

        /// <summary>
        /// The number of events GetEventInformation reports (following More_Events), or null if the device does not answer it
        /// </summary>
        public uint? CountEvents(BACnetDevice dev)
        {
            uint count = 0;
            BACnetDatatypeObjectIdentifier last = null;
            // Reads at most 100 pages. After that, the count so far is returned even if the device
            // still reports More_Events.
            for (int pages = 0; pages < 100; pages++)
            {
                RespType resp = dev.GetEventInformation(last, MAX_APDU.MAX_APDU1476);
                APDUComplexAckGetEventInformation ack = resp?.GetBACnetAPDU() as APDUComplexAckGetEventInformation;
                // Any page without a GetEventInformation ack gives null, even if earlier pages
                // were already counted.
                if (ack == null) return null;
                count += (uint)ack.eventSummaries.Count;
                // An empty page ends the loop even with More_Events set, since it leaves no object
                // to continue after.
                if (!ack.moreEvents || ack.eventSummaries.Count == 0) return count;
                // The next request asks for the events after the last object on this page.
                last = ack.eventSummaries.Last().objectId;
            }
            return count;
        }

        /// <summary>
        /// Places count more alarmable objects in alarm (each stays so until RemoveEvents or its own test restores it); false if
        /// there are not enough objects that can be placed in alarm
        /// </summary>
        public bool AddEvents(BACnetDevice dev, int count)
        {
            CandidateBuilder cb = new CandidateBuilder(dev);
            cb.AddOneSampleOfEachAlarmableType();
            foreach (BACnetObject obj in cb.NextObject_Sampled())
            {
                // A count of zero or less returns true at once. Objects that cannot be placed in
                // alarm are passed over and do not count.
                if (count <= 0) break;
                if (obj.MacroSetInAlarm(true))
                {
                    count--;
                }
            }
            return count <= 0;
        }

        /// <summary>
        /// Takes count objects out of alarm (their shelved values back); false if fewer could be
        /// </summary>
        public bool RemoveEvents(BACnetDevice dev, int count)
        {
            // Only the first GetEventInformation page is read, so at most the events in one answer
            // can be cleared. With no ack the result is false, even for a count of 0.
            RespType resp = dev.GetEventInformation(null, MAX_APDU.MAX_APDU1476);
            APDUComplexAckGetEventInformation ack = resp?.GetBACnetAPDU() as APDUComplexAckGetEventInformation;
            if (ack == null) return false;
            foreach (BACnetPDUEventSummary es in ack.eventSummaries)
            {
                if (count <= 0) break;
                BACnetObject obj = dev.EstablishObject(es.objectId);
                string errMsg;
                if (obj.MacroClearAlarm(out errMsg))
                {
                    count--;
                }
            }
            return count <= 0;
        }
    }
}
