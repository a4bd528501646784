using System.Collections.Generic;

using Diagnostics;
using BACnetLibrary;
using BaseLibrary;
using Reporters;
using GUILibrary;
using System.Windows.Forms;
using static GUILibrary.GUIShorthand;
using System.Runtime.InteropServices.WindowsRuntime;
using static GUILibrary.Controls;

namespace DiagnosticSupport
{
    public class DiagnosticControl
    {

        //
        //  A task created to work its way through a bunch of diagnostics and then invoking a completion call.
        //  Useful as a way to run diagnostics in a background thread so that other work can be done on app's main thread.
        //  Such as updating status when the diagnostics are Indeterminate.
        //

        internal BACnetLibrary.delegateOnCompletion onCompletion;
        /// <summary>
        /// This is the caller's own list, not a copy, so later changes the caller makes to it show
        /// up here.
        /// </summary>
        internal List<Diagnostic> diagnosticList;

        /// <summary>
        /// Neither argument is checked for null; both are stored exactly as passed.
        /// </summary>
        public DiagnosticControl(List<Diagnostic> diagList, BACnetLibrary.delegateOnCompletion onComplete)
        {
            onCompletion = onComplete;
            diagnosticList = diagList;
        }
    }
}
