using System.Windows.Forms;

namespace Reporters
{
    public class MyMessageFilter : IMessageFilter
    {
        /// <summary>
        /// Returning false lets the message continue to its control; every branch returns false, so
        /// no message is consumed.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            switch (m.Msg)
            {
                case (int)Reports.WM.WM_LBUTTONDOWN:
                    {
                        return false;
                    }

                case (int)Reports.WM.WM_PAINT:
                case (int)Reports.WM.WM_NCMOUSEMOVE:
                case (int)Reports.WM.WM_TIMER:
                case 0x0118:    // WM_SYSTIMER
                case (int)Reports.WM.WM_MOUSEMOVE:
                case 0x02A1:    // WM_MOUSEHOVER
                case 0x02A2:    // WM_NCMOUSELEAVE
                case 0x02A3:    // WM_MOUSELEAVE
                case 0x031F:    // WM_DWMNCRENDERINGCHANGED
                case 49214:
                case 50037:
                    {
                        return false;
                    }

                default:
                    {
                        return false;
                    }
            }   // switch
        }       // PreFilterMessage
    }
}
