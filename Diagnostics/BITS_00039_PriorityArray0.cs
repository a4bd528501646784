using System.Collections.Generic;

using BACnetLibrary;
using DiagnosticSupport;
using GUILibrary;
using static BACnetLibrary.BACnetEnums;

namespace Diagnostics
{
    /// <summary>
    /// BITS 00039: does Priority_Array[0] (the array's size) read as 16 on a commandable object? BITS_00001 depends on it.
    /// No file of the first commit held it; written like its siblings (BITS_00034, BITS_00001) from its callers.
    /// </summary>
    public class BITS_00039_PriorityArray0 : DiagnosticOld
    {
        /// <summary>
        /// The size every Priority_Array has (ANSI/ASHRAE 135 clause 19.2.2)
        /// </summary>
        public const int priorityArraySize = 16;

        public BITS_00039_PriorityArray0(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            ConfigureDiagnosticLabels("BITS", "BIT00039", "Priority Array index 0 (array size) is 16");
            requiresDeviceObject = true;
            approximateDurationSeconds = 2;
        }

        /// <summary>
        /// Only the first object found among the three Output types is read. That one object stands
        /// for the whole device.
        /// </summary>
        protected override void Execute()
        {
            List<OBJECT_TYPE> commandableTypes = new List<OBJECT_TYPE>
            {
                OBJECT_TYPE.OBJECT_ANALOG_OUTPUT,
                OBJECT_TYPE.OBJECT_BINARY_OUTPUT,
                OBJECT_TYPE.OBJECT_MULTI_STATE_OUTPUT,
            };
            // A device with none of these objects has this test ignored, not failed.
            BACnetDatatypeObjectIdentifier oid = FindFirstDesiredBACnetObject(commandableTypes);
            if (oid == null)
            {
                MarkDiagnosticIgnore("tpde03104 - This device has no Analog, Binary or Multi-state Output to read a Priority_Array from. Ignoring test.");
                return;
            }

            BACnetObject bo = BACnetObject.Factory(device, oid);
            Diagnostic.Log("Reading Priority_Array[0] of " + oid.ToString() + ", we expect " + priorityArraySize, true);
            // Index 0 of a BACnet array holds its element count, so a conforming Priority_Array
            // reads 16 here.
            RespType resp = bo.ReadPropertyResp(PROPERTY_ID.PROP_PRIORITY_ARRAY, 0);
            if (!(resp is RespTypeComplexAck))
            {
                MarkDiagnosticFailed("tpde03105 - Reading Priority_Array[0] of " + oid.ToString() + " gave " + Diagnostic.cm_FormatError(resp));
                return;
            }

            // Anything that is not a Complex-ACK has already returned, so ToInt runs only on an
            // acknowledged value.
            int size = resp.ToInt();
            if (size != priorityArraySize)
            {
                MarkDiagnosticFailed(string.Format("tpde03106 - Priority_Array[0] of {0} is {1}, not {2}", oid, size, priorityArraySize));
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
