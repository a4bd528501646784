using System;
using BACnetLibrary;
using Reporters;

namespace GUILibrary
{
    /// <summary>
    /// The half of the device tree that DeviceTreeView.cs calls but does not define
    /// </summary>
    public partial class DeviceTreeView
    {
        /// <summary>
        /// A ReadPropertyMultiple-ACK: each property of each object read goes under the object's node, as for a ReadProperty-ACK
        /// </summary>
        private void UpdateDeviceTreeviewDetailReadPropertyMultipleAck(TreeNodeDevice tnDevice, MessageTypeApp mapdu, BACnetInPacket pkt)
        {
            foreach (ReadAccessResult rar in pkt.GetReadAccessResultList().results)
            {
                TreeNodeObject tno = tnDevice.EstablishTreeNodeObject(rar.objectIdentifier);
                foreach (ReadAccessPropertyResult rapr in rar.listOfResults)
                {
                    if (rapr.property == null)
                    {
                        // the device answered this one with an error
                        continue;
                    }
                    try
                    {
                        tno.Update(rapr.property, pkt.packetIndex);
                        tno.UpdateText(rapr.property);
                        if (rar.objectIdentifier.objectType == BACnetEnums.OBJECT_TYPE.OBJECT_DEVICE && tnDevice.device.bacnetDeviceObject != null)
                        {
                            tnDevice.device.bacnetDeviceObject.EstablishPropertyWithUpdate(rapr.property);
                        }
                    }
                    catch (Exception e)
                    {
                        Reports.MessagePanic("m2990 - ReadPropertyMultiple-ACK from " + tnDevice, e);
                    }
                }
            }
            tnDevice.UpdateText();
        }
    }
}
