/*
 * Two-valued mode choosing between all entries or only the remaining ones.
 */
using Diagnostics;
using BaseLibrary;
using BACsharp;
using System.Windows.Forms;
using BACnet;

namespace DiagnosticSupport
{
    public enum RunFilterMode
    {
        All,
        Remaining
    }
}
