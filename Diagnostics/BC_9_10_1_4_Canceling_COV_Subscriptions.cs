namespace Diagnostics
{
    using GUILibrary;
    using Common;
    using BACnetLibrary;
    using DiagnosticSupport;
    using static BACnetLibrary.RESULT_CODE;
    using static BACnetLibrary.MessageTypeApp;
    using static BACnetLibrary.APDUConfirmedService;

    public class BC_9_10_1_4_Canceling_COV_Subscriptions : DiagnosticNew
    {
        public BC_9_10_1_4_Canceling_COV_Subscriptions(myTreeNode deviceTreeNode) : base(deviceTreeNode)
        {
            isWriteDiagnostic = true;
        }

        protected override void Execute()
        {
            //confirm each type that could have COV (which means it could have depenency check failure on COV support 
            if (!ReConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV, false) &&
                !ConfirmProtocolServiceSupported(BACnetEnums.SERVICES_SUPPORTED.SUBSCRIBE_COV_PROPERTY))
            {
                // The test is skipped only when neither SubscribeCOV nor SubscribeCOVProperty is
                // confirmed as supported; either one is enough to run it.
                MarkDiagnosticIgnore("tpde00859 - Device does not support COVs, ignoring this test");
                return;
            }

            Diagnostic.Log("This test differs from 135.1 in that it also creates a COV request if necessary..");
            Diagnostic.Log("Clear all active COV subscriptions and make sure they get cleared");
            // This first clear sets a baseline, so leftover subscriptions from earlier tests do
            // not count against the final comparison.
            ClearCOVtable();

            //get to know the list
            BACnetPropertyActiveCOVsubscriptions subsList = device.ReadProperty( PROPERTY_ID.Active_COV_Subscriptions, true, 3) as BACnetPropertyActiveCOVsubscriptions;

            if (null == subsList)
            {
                // Services_Supported has already claimed COV support, so an unreadable list is a
                // failure rather than a skip.
                MarkDiagnosticFailed("tpde00500 - Could not read COV Subscription list, but your Services_Supported indicates you support COV.");
                return;
            }
            // This is the count after the first clear. The final check expects this number again,
            // not necessarily zero.
            int origCount = subsList.values.Count;
            Diagnostic.Log("Original subscription count is: " + origCount);

            //"Receive an active COV subscription as a result of the sequence of ACTIONS 9.1.1 or 9.2.1. Save the ObjectIdentifier, issuer address and issuing
            //process identifier as it appeared in the notification."
            //ensure there is at least one subscription to cancel
            Diagnostic.Log("Ensure that there is at least one subscription for us to clear");
            // The confirmed-registration test supplies the subscription this test cancels, so the
            // test stops if that dependency fails.
            if (DependencyCheckFails("tpde01648", typeof(BC_9_10_1_1_Register_for_Confirmed_COV_Notifications))) return;
                
            Diagnostic.Log("Reading the Active COV subscription table");
            //"2. Once active COV subscription table has been filled the IUT should be sent the ReadProperty service to 
            //determine the contents of the IUTs Active_COV_Subscriptions property."
            //note that we have ALREADY read this table (in the dependency check) but we read it again because 
            //the subscriptions has probably bee removed by the dependency check. This READ before removing is JUST
            //in case it wasn't removed by the dependency check
            RespType response = device.ReadPropertyResp(PROPERTY_ID.Active_COV_Subscriptions, retries:3);
            //should never get here, but this may change if we change the dependancy check behavior
            if (response is RespTypeErrorPDU)
            {
                MarkDiagnosticFailed("tpde00861 - Could not read Active COV Susbscriptions");
                return;
            }
            BACnetPropertyActiveCOVsubscriptions activeCOVsubscriptions = response.GetBACnetProperty() as
                BACnetPropertyActiveCOVsubscriptions;


            Diagnostic.Log("Clear all active COV subscriptions and make sure they get cleared");
            // This clear is the cancellation being tested; everything after it checks that it
            // worked.
            ClearCOVtable();

            //read the table again to see that it is empty
            response = device.ReadPropertyResp(PROPERTY_ID.Active_COV_Subscriptions, -1, false, false, 5000, retries: 3);
            //should never get here, but this may change if we change the dependancy check behavior
            if (response is RespTypeErrorPDU)
            {
                MarkDiagnosticFailed("tpde00862 - Could not read Active COV Susbscriptions");
                return;
            }

            activeCOVsubscriptions = response.GetBACnetProperty() as BACnetPropertyActiveCOVsubscriptions;

            //subscription list should be the same size we found it (they should be removed)
            if (activeCOVsubscriptions.values.Count != origCount)
            {
                // A count above the baseline means a subscription added during the dependency step
                // survived the clear.
                MarkDiagnosticFailed("tpde00863 - The size of the Active COV Subscription after adding and deleting did not equal the size of the original table");
                return;
            }

            Diagnostic.Log($"Final subscription count of {activeCOVsubscriptions.values.Count} matches original {origCount}. Test passes.");
            MarkDiagnosticSuccess();

        }

       

    }

   

}
