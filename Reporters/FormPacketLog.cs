using System.Windows.Forms;

namespace Reporters
{
    /// <summary>
    /// The packet log window (Reports.packetLogForm holds it when one is open)
    /// </summary>
    public class FormPacketLog : Form
    {
    }
}
