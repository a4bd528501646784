/*
 * Reads the device's Protocol_Version, fails on an error response or on any value other than 1,
 * and otherwise stores the decoded property on the device before marking success.
 */
using System;
using BACnetLibrary;
using BaseLibrary;
using GUILibrary;

namespace Diagnostics
{
	public class BITS_00005_ProtocolVersion : Diagnostic
	{

		public BITS_00005_ProtocolVersion(CommChannelBACnet bnm, myTreeNode deviceTreeNode)
			: base(bnm, deviceTreeNode)
		{
			this.requiredLicenseLevel = UserLevel.licensedProduction;
			ConfigureDiagnosticLabels("BITS", "BIT00005", "Protocol Version Sanity Check");
		}

		protected override void Execute()
		{
			RespType resp = device.ReadPropertyResp(PROPERTY_ID.PROTOCOL_VERSION, -1);

			if (resp is RespTypeError)
			{
				MarkDiagnosticFailed("tpde00841 - Diagnostic failed: " + resp.ToString());
				return;
			}

			// For example, a device reporting 2 fails here with 2 in the message, and
			// device.protocolVersion is left unset.
			if (resp.ToInt() != 1)
			{
				MarkDiagnosticFailed("tpde00842 - Protocol version above 1 is unknown, yours shows " + resp.ToInt().ToString());
				return;
			}
			device.protocolVersion = resp.GetBACnetProperty() as BACnetPropertyProtocolVersion;
			MarkDiagnosticSuccess();

		}
	}
}
