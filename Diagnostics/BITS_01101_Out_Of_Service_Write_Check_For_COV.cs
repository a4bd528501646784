/*
 * Reads Out_of_Service from one sample object per candidate type and writes the same value back to
 * show the property is writable. Unlike the simple check above, it does not call CheckWriteEnabled
 * and depends only on the protocol-services and object-types diagnostics. The first read error,
 * wrong property type or write error ends the test at once. Success comes only after every sample
 * passes, and an empty candidate list leads to a skip or ignore verdict depending on the device
 * type.
 */
using System;
using BaseLibrary;
using BACnetLibrary;
using DiagnosticSupport;

namespace Diagnostics
{
	public class BITS_01101_OutǂOfǂService_Write_Check_For_COV : DiagnosticNew
	{
		public BITS_01101_OutǂOfǂService_Write_Check_For_COV(GUILibrary.myTreeNode deviceTreeNode)
			: base(deviceTreeNode)
		{
			this.isWriteDiagnostic = true;
			isDeveloperOnly = false;
			requiresDeviceObject = true;
			approximateDurationSeconds = 8;
		}

		protected override void Execute()
		{
			if (DependencyCheckFails("tpde01410", typeof(BITS_00049_ProtocolServicesRead)))
				return;

			if (DependencyCheckFails("tpde01411", typeof(BITS_00023_ObjectTypesCheck)))
				return;

			bool success = true;

			CandidateBuilder candidateBuilder = new CandidateBuilder(base.device);
			candidateBuilder.AddCandidateOutOfServiceTypes();
			candidateBuilder.AddOneSampleOfEachCandidateType();

			// reading object property value
			foreach (BACnetDatatypeObjectIdentifier objId in candidateBuilder.candidateObjectIDlist)
			{
				ClearIncomingPacketQueue();
				Log("Reading Out-of-Service property of " + objId.ToString());

				RespType response = ReadPropertyResp(objId, PROPERTY_ID.PROP_OUT_OF_SERVICE);

				if (response is RespTypeError)
				{
					MarkDiagnosticFailed("tpde00504 - Failed to read Out-Of-Service Property from " + objId.ToString());
					return;
				}

				RespTypeComplexAck ack = response as RespTypeComplexAck;
				BACnetPropertyOutOfService oosProperty = ack.propertyRead as BACnetPropertyOutOfService;
				if (oosProperty == null)
				{
					// The failure names the class and the value the device actually returned in
					// place of Out_of_Service.
					MarkDiagnosticFailed(string.Format("tpde01052 - Returned Property was not Out_of_Service, but {0}={1}", ack.propertyRead.GetType(), ack.propertyRead));
					return;
				}


				// writing the value back to the device (should be the same because we have just read it)
				// this will confirm that the property is writable because the device should ack and write the same data into the property
				Log("Writing the same value back to confirm writability");
				RespType writeResponse = WriteBACnetPropertyResp(objId, PROPERTY_ID.PROP_OUT_OF_SERVICE, oosProperty);
				// A write error is reported as a recommendation note, not a failure, and stops
				// checking the remaining samples.
				if (writeResponse is RespTypeError)
				{
					MarkDiagnosticNotBTLrecommended("tpde01053 - Unable to write Out-of-Service to BACnet object " + objId.ToString());
					MarkDiagnosticNotBTLrecommended("BTL highly recommends allowing OOS to be manipulated to make testing easier");
					return;
				}
			} // foreach (BACnetDatatypeObjectIdentifier objId in candidateObjIdlist)

			if (success)
			{
				// No samples means the loop never ran, so success would prove nothing.
				if (candidateBuilder.candidateObjectIDlist.Count == 0)
				{
					MarkDiagnosticSkipOrIgnoreAccordingToDeviceType("tpde01413 - No configured BACnet Object with Out-Of-Service Property Found in the device");
				}
				else
				{
					MarkDiagnosticSuccess();
				}
			}
		}
	}
}
