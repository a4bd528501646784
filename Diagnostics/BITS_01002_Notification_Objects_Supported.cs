/*
 * Reports success when the device supports the Notification Class object type and marks the run
 * ignored otherwise. BITS_01003 names this diagnostic in its dependency check, so an ignore here
 * lets that diagnostic stop early instead of failing on each Alert Enrollment.
 */
using GUILibrary;
using BACnetLibrary;
using static BACnetLibrary.BACnetEnums;
using Reporters;
using DiagnosticSupport;

namespace Diagnostics
{
    public class BITS_01002_Notification_Objects_Supported : DiagnosticNew
    {
        public BITS_01002_Notification_Objects_Supported(myTreeNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }

        protected override void Execute()
        {
            Diagnostic.Log("Alert Enrollment Objects require Notification Objects to exist");

            if (!device.ConfirmObjectTypesSupported(OBJECT_TYPE.OBJECT_NOTIFICATION_CLASS))
            {
                Reports.MessageTodo("m1054 - make a new test that looks for NC properties in objects when NC objects are not supported -> this does not make sense...", ReleaseTarget.PUBLIC);
                MarkDiagnosticIgnore("tpde00555 - Notification Class Objects are not supported. Ignoring test");
                return;
            }

            MarkDiagnosticSuccess();
        }
    }
}
