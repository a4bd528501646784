/*
 * Registers a diagnostic that inherits all of its behaviour from the BC_10_2_2_2_2_A test, with
 * the constructor only passing the device tree node on to the base class.
 */
using BACnetLibrary;

using DiagnosticPrivate;

using DiagnosticSupport;

using GUILibrary;

using NamedPipeDiagnostics;



namespace Diagnostics
{
    public class BC_10_8_2_1_2_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number : BC_10_2_2_2_2_A_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number
    {
        public BC_10_8_2_1_2_Respond_to_WhoǂIsǂRouterǂToǂNetwork_with_IǂAmǂRouterǂToǂNetwork_with_known_Network_Number(TreeNodeBACnetNode deviceTreeNode)
            : base(deviceTreeNode)
        {
        }
    }
}
