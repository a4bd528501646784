using System.Collections.Generic;
using BACnetLibrary;
using GUILibrary;
using Diagnostics;

namespace DiagnosticSupport
{
    /// <summary>
    /// Base of the newer diagnostics. None of them calls ConfigureDiagnosticLabels, so a DiagnosticNew names itself from its
    /// class name (Diagnostic.GetDiagnosticName, which decodes BC_9_18_1_2_A_... into "BC 135.1 9.18.1.2-A ...").
    /// </summary>
    public partial class DiagnosticNew : DiagnosticOld
    {
        /// <summary>
        /// Names the diagnostic from its own class type. Subclasses therefore get a name without
        /// having to set one.
        /// </summary>
        public DiagnosticNew(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            // This runs after the base constructor, so it replaces any name the base set. Renaming
            // the class changes the name this produces.
            diagnosticName = GetDiagnosticName(GetType());
        }

        /// <summary>
        /// True, with the diagnostic marked ignored, when stress tests are not enabled (Settings: stresstests); the caller then returns
        /// </summary>
        protected bool TooStressful()
        {
            // With stress tests enabled, nothing is marked and the caller goes on to run.
            if (stresstests) return false;
            MarkDiagnosticIgnore("Stress tests are not enabled, this diagnostic was not run");
            return true;
        }

        /// <summary>
        /// Reads the property of obj as it is now and keeps it in saved (once per object and property), for RestoreOriginalValues
        /// </summary>
        protected void SaveOriginalPropertyValue(List<BACnetProperty> saved, BACnetObject obj, PROPERTY_ID propertyID)
        {
            // The first save wins. A later call for the same object and property keeps the earlier
            // value, so saving again after a write does not lose the original.
            if (saved.Exists(p => p.parentBACnetObject == obj && p.propertyID == propertyID)) return;
            BACnetProperty original = obj.ReadProperty(propertyID, -1, true, 3, "tpde03001");
            // The values go into a new list, so later changes to the read property's own list do
            // not change what is saved.
            BACnetProperty copy = BACnetProperty.Factory(propertyID, original.arrayIndex, new List<BACnetDatatype>(original.values));
            copy.parentBACnetObject = obj;
            saved.Add(copy);
        }

        /// <summary>
        /// Writes back the saved values, the last saved first, and empties the list; a refused write is logged, not thrown
        /// </summary>
        protected void RestoreOriginalValues(List<BACnetProperty> saved)
        {
            // The last saved is written first, so the changes are undone in reverse order.
            for (int i = saved.Count - 1; i >= 0; i--)
            {
                BACnetProperty p = saved[i];
                // A saved property with no parent object gives a null response, which is logged
                // like a refusal.
                RespType rt = p.parentBACnetObject?.WritePropertyResp(p);
                if (!(rt is RespTypeSimpleAck))
                {
                    Log(string.Format("tpde03002 - Could not restore {0}.{1} to {2}: {3}", p.parentBACnetObject, p.propertyID, p, rt));
                }
            }
            // The list is emptied even when some writes failed, so a second call writes nothing.
            saved.Clear();
        }

        /// <summary>
        /// Restores the saved values; with a reason, the diagnostic then fails (fail set) or is skipped with it
        /// </summary>
        protected void CleanupAndExit(List<BACnetProperty> saved, string reason = null, bool fail = true)
        {
            // Values are restored before either throw, so a failed or skipped diagnostic still
            // writes back what it changed. A null reason returns normally.
            RestoreOriginalValues(saved);
            if (reason == null) return;
            if (fail)
            {
                throw new ExceptionDiagFail(reason);
            }
            throw new ExceptionDiagSkip(reason);
        }
    }
}
