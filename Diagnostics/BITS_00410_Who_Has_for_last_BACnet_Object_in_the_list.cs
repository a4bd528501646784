using System;
using System.Collections.Generic;
using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;

namespace Diagnostics
{
    /// <summary>
    /// Test for BITS_00410 - Who-Has for last BACnet Object in the list
    /// Executes a Who-Has Object for the last BACnet Object in the Object List and for its "Object_Name"
    /// </summary>
    public class BITS_00410_WhoǂHas_for_last_BACnet_Object_in_the_list : DiagnosticNew
    {
        public BITS_00410_WhoǂHas_for_last_BACnet_Object_in_the_list(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {

        }

        /// <summary>
        /// Execute the diagnostic - issue Who-Has to the last Object on the Object list by Object ID and Object Name
        /// </summary>
        protected override void Execute()
        {
            Diagnostic.Log("Making sure that the complete Object List is searched when a Who-Has is issued");

            Diagnostic.Log("Confirm Object List has been read");
            // Indexing the last entry below relies on this read having filled
            // propertyObjectList.values.
            if (!device.ConfirmObjectListRead())
            {
                MarkDiagnosticFailed(string.Format("tpde01057 - Could not read the Object List"));
                return;
            }

            // Get the last Object on the Object List
            BACnetDatatypeObjectIdentifier lastObject = device.propertyObjectList.values[device.propertyObjectList.values.Length - 1] as BACnetDatatypeObjectIdentifier;
            Diagnostic.Log("The last BACnet Object on the Object List is " + lastObject);

            Diagnostic.Log("Reading " + lastObject + "'s Name");
            BACnetObject lastBACnetObject = BACnetObject.Factory(device, lastObject);
            // This value appears only in log and failure text; the name sent in the second Who-Has
            // comes from propObjectName.
            BACnetProperty name = lastBACnetObject.ReadProperty(PROPERTY_ID.PROP_OBJECT_NAME);

            // Issue the Who-Has
            Diagnostic.Log("Issue the Who-Has, Object ID " + lastBACnetObject);
            BACnetOutPacket packet = new BACnetOutPacket(device.bacnetRoute);
            packet.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
            packet.SetObjectID(lastBACnetObject.propObjectID);

            packet.EncodeAndSendPacket(false, null);

            // Wait for response.
            ReqType req = WaitForRequest(5000, true, false, false, null);

            // A timeout or any other request type fails here, and the name variation is then never
            // tried.
            if (!(req is ReqTypeIHave))
            {
                MarkDiagnosticFailed(string.Format("tpde01630 - Unconfirmed Service Request I-Have [{0}] not received", lastBACnetObject));
            }
            else
            {
                Diagnostic.Log("Response received OK: " + req);

                //try a name search.

                Diagnostic.Log("Issue the Who-Has, Object Name variation (" + name + ")");
                // A new packet rather than the first one, which already had SetObjectID applied.
                packet = new BACnetOutPacket(device.bacnetRoute);
                packet.SetApplicationMessageFunction(APDUUnconfirmedService.UNCONFIRMED_SERVICE.SERVICE_UNCONFIRMED_WHO_HAS);
                BACnetDatatype dt = lastBACnetObject.propObjectName.GetBACnetApplicationData();
                packet.SetObjectName(dt as BACnetDatatypeCharacterString);

                packet.EncodeAndSendPacket(false, null);

                // Wait for response.
                req = WaitForRequest(5000, true, false, false, null);

                // Both waits are 5000 ms; the test passes only when the ID search and the name
                // search each get an I-Have.
                if (!(req is ReqTypeIHave))
                {
                    MarkDiagnosticFailed(string.Format("tpde00171 - Unconfirmed Service Request I-Have [{0}] not received", name));
                    return;
                }
                Diagnostic.Log("Response received OK: " + req);

                // Success - Close test with verdict pass
                MarkDiagnosticSuccess();
            }

        }

    }
}
