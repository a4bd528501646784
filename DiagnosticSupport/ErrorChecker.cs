/*
 * Decides how a diagnostic reacts to an error-type response. Callers first register Abort reasons,
 * Reject reasons and Error class/code pairs, each tagged with a message id, into separate quit or
 * continue lists; they then pass each response to CheckForQuit or CheckForQuitDueToAbort.
 * CheckForQuit returns true for a registered quit outcome or for a failure it has marked, and
 * false for a registered continue outcome or an allowed non-error response. It marks the
 * diagnostic ignored or failed through the DiagnosticNew it holds. A response that matches no
 * entry produces notes listing the registered alternatives and then ExceptionDiagFail.
 */
using System;
using System.Collections.Generic;

using BACnetLibrary;
using Diagnostics;

using static BACnetLibrary.APDURejectPDU;
using static BACnetLibrary.MessageTypeApp;

namespace DiagnosticSupport
{
    public class ErrorChecker
    {
        DiagnosticNew diag;

        /// <summary>
        /// When set, any response that is not a RespTypeError makes CheckForQuit mark the
        /// diagnostic failed.
        /// </summary>
        public bool onlyErrorPDUallowed;

        /// <summary>
        /// Abort reasons are read only by CheckForQuitDueToAbort.
        /// </summary>
        List<Tuple<string, ABORT_REASON>> abortReasonsToIgnoreAndQuit = new List<Tuple<string, ABORT_REASON>>();

        List<Tuple<string, REJECT_REASON>> rejectReasonsToIgnoreAndQuit = new List<Tuple<string, REJECT_REASON>>();
        List<Tuple<string, REJECT_REASON>> rejectReasonsToIgnoreAndContinue = new List<Tuple<string, REJECT_REASON>>();

        /// <summary>
        /// Matching pairs quit without marking anything.
        /// </summary>
        List<Tuple<string, ERROR_CLASS, ERROR_CODE>> errorsToJustIgnoreAndQuit = new List<Tuple<string, ERROR_CLASS, ERROR_CODE>>();
        /// <summary>
        /// Matching pairs mark the diagnostic ignored, then quit.
        /// </summary>
        List<Tuple<string, ERROR_CLASS, ERROR_CODE>> errorsToMarkIgnoreAndQuit = new List<Tuple<string, ERROR_CLASS, ERROR_CODE>>();
        /// <summary>
        /// Matching pairs continue without marking anything.
        /// </summary>
        List<Tuple<string, ERROR_CLASS, ERROR_CODE>> errorsToJustIgnoreAndContinue = new List<Tuple<string, ERROR_CLASS, ERROR_CODE>>();

        public ErrorChecker(DiagnosticNew diag, string tpdeMsg)
        {
            this.diag = diag;
        }

        public void MarkIgnoreAndQuit(string tpde, ABORT_REASON errCode)
        {
            abortReasonsToIgnoreAndQuit.Add(new Tuple<string, ABORT_REASON>(tpde, errCode));
        }
        public void MarkIgnoreAndQuit(string tpde, REJECT_REASON reason)
        {
            rejectReasonsToIgnoreAndQuit.Add(new Tuple<string, REJECT_REASON>(tpde, reason));
        }
        public void MarkIgnoreAndContinue(string tpde, REJECT_REASON reason)
        {
            rejectReasonsToIgnoreAndContinue.Add(new Tuple<string, REJECT_REASON>(tpde, reason));
        }

        public void MarkIgnoreAndQuit(string tpde, ERROR_CLASS errClass, ERROR_CODE errCode)
        {
            errorsToMarkIgnoreAndQuit.Add(new Tuple<string, ERROR_CLASS, ERROR_CODE>(tpde, errClass, errCode));
        }

        public void JustIgnoreAndQuit(string tpde, ERROR_CLASS errClass, ERROR_CODE errCode)
        {
            errorsToJustIgnoreAndQuit.Add(new Tuple<string, ERROR_CLASS, ERROR_CODE>(tpde, errClass, errCode));
        }

        public void JustIgnoreAndContinue(string tpde, ERROR_CLASS errClass, ERROR_CODE errCode)
        {
            errorsToJustIgnoreAndContinue.Add(new Tuple<string, ERROR_CLASS, ERROR_CODE>(tpde, errClass, errCode));
        }

        /// <summary>
        /// Returns true only for an Abort PDU whose reason was registered. It marks nothing and
        /// does not use tpdeCheck, so any other response, including an unregistered abort, returns
        /// false.
        /// </summary>
        public bool CheckForQuitDueToAbort(string tpdeCheck, RespType response)
        {
            if (response is RespTypeAbortPDU)
            {
                foreach (Tuple<string, ABORT_REASON> ale in abortReasonsToIgnoreAndQuit)
                {
                    if ((response as RespTypeAbortPDU).abortReason == ale.Item2)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool CheckForQuit(string tpdeCheck, RespType response)
        {
            // Non-error responses pass unless onlyErrorPDUallowed is set.
            if (!(response is RespTypeError))
            {
                if (onlyErrorPDUallowed)
                {
                    diag.MarkDiagnosticFailed(tpdeCheck + " - Expecting an Error PDU, but received: " + response);
                    return true;
                }
                else
                    return false;
            }
            else if (response is RespTypeErrorPDU error)
            {
                // The lists are checked in order: just-quit, then just-continue, then
                // mark-ignore-and-quit. If a class/code pair sits in more than one list, the
                // earlier list wins; a pair added with both JustIgnoreAndQuit and
                // JustIgnoreAndContinue returns true.
                foreach (Tuple<string, ERROR_CLASS, ERROR_CODE> ele in errorsToJustIgnoreAndQuit)
                {
                    if (ele.Item2 == error.errorClass && ele.Item3 == error.errorCode)
                    {
                        return true;
                    }
                }
                foreach (Tuple<string, ERROR_CLASS, ERROR_CODE> ele in errorsToJustIgnoreAndContinue)
                {
                    if (ele.Item2 == error.errorClass && ele.Item3 == error.errorCode)
                    {
                        return false;
                    }
                }
                foreach (Tuple<string, ERROR_CLASS, ERROR_CODE> ele in errorsToMarkIgnoreAndQuit)
                {
                    if (ele.Item2 == error.errorClass && ele.Item3 == error.errorCode)
                    {
                        diag.MarkDiagnosticIgnore($"{ tpdeCheck } - Ignoring error [{(response as RespType).ToString()}] because this is an acceptable error. But test will not continue further.");
                        return true;                        
                    }
                }
                // An Error PDU that matches no list always marks the diagnostic failed and returns
                // true, so it never reaches the notes or the throw below.
                diag.MarkDiagnosticFailed($"{ tpdeCheck } - Unexpected error {Diagnostic.cm_FormatError(response)}.");
                return true;
            }
            else if (response is RespTypeRejectPDU reject)
            {
                // A reason in either reject list marks the diagnostic ignored; only the return
                // value differs between the two lists.
                foreach (Tuple<string, REJECT_REASON> ele in rejectReasonsToIgnoreAndQuit)
                {
                    if (reject._rejectReason == ele.Item2)
                    {
                        diag.MarkDiagnosticIgnore($"{ tpdeCheck } - Ignoring error [{(response as RespType).ToString()}] because this is an acceptable error. But test will not continue further.");
                        return true;
                    }
                }
                foreach (Tuple<string, REJECT_REASON> ele in rejectReasonsToIgnoreAndContinue)
                {
                    if (reject._rejectReason == ele.Item2)
                    {
                        diag.MarkDiagnosticIgnore($"{ tpdeCheck } - Ignoring error [{(response as RespType).ToString()}] because this is an acceptable error. Test will continue.");
                        return false;
                    }
                }
            }
            // Reached by a Reject PDU with an unregistered reason, or by any other RespTypeError.
            // The registered alternatives are written as notes to show what would have been
            // accepted.
            if (
                errorsToJustIgnoreAndQuit.Count > 0
                ||
                errorsToMarkIgnoreAndQuit.Count > 0
                ||
                rejectReasonsToIgnoreAndQuit.Count > 0
                )
            {
                diag.MarkDiagnosticNote("Diagnostic would have been ignored with one of the following:");
                foreach (Tuple<string, ERROR_CLASS, ERROR_CODE> ele in errorsToJustIgnoreAndQuit)
                {
                    diag.MarkDiagnosticNote($"{ele.Item1} ErrorPDU:[{ele.Item2}] [{ele.Item3}]");
                }
                foreach (Tuple<string, ERROR_CLASS, ERROR_CODE> ele in errorsToMarkIgnoreAndQuit)
                {
                    diag.MarkDiagnosticNote($"{ele.Item1}  ErrorPDU:[{ele.Item2}] [{ele.Item3}]");
                }
                foreach (Tuple<string, REJECT_REASON> ele in rejectReasonsToIgnoreAndQuit)
                {
                    diag.MarkDiagnosticNote($"{ele.Item1}  RejectPDU:[{ele.Item2}]");
                }
            }
            if (errorsToJustIgnoreAndContinue.Count > 0)
            {
                diag.MarkDiagnosticNote("Diagnostic would have continued with one of the following:");
                foreach (Tuple<string, ERROR_CLASS, ERROR_CODE> ele in errorsToJustIgnoreAndContinue)
                {
                    diag.MarkDiagnosticNote($"{ele.Item1}  {Diagnostic.cm_FormatError(ele.Item2, ele.Item3)}");
                }
            }
            // This heading and both reject lists are written even when the lists are empty.
            diag.MarkDiagnosticNote("Diagnostic would have been ignored with one of the following Reject PDUs:");
            foreach (Tuple<string, REJECT_REASON> ele in rejectReasonsToIgnoreAndQuit)
            {
                diag.MarkDiagnosticNote($"{ele.Item1}  RejectPDU:[{ele.Item2}]");
            }
            foreach (Tuple<string, REJECT_REASON> ele in rejectReasonsToIgnoreAndContinue)
            {
                diag.MarkDiagnosticNote($"{ele.Item1}  RejectPDU:[{ele.Item2}]");
            }

            // Ends the test with a failure exception instead of a return value.
            throw new ExceptionDiagFail($"{ tpdeCheck } - Unexpected error [{response.ToString()}]. Test fails.");
        }
    }
}
