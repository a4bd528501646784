/*
 * Serializable container that carries a list of BACnetMonitor objects through SerializeWrapper.
 */
using System;
using System.Collections.Generic;

using BaseLibrary;
using BACnetLibrary;

namespace CommonSiteAnalyzers {
  [Serializable()]
  public class BACnetMonitorSerializeWrapper : SerializeWrapper {
    public List<BACnetMonitor> deviceList = new List<BACnetMonitor>();
    }
  }
