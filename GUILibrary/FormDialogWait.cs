using System;
using System.Drawing;
using System.Windows.Forms;
using BACnetLibrary;

namespace GUILibrary
{
    /// <summary>
    /// Asks the user to do something to the device (restart it, change a value, ...) and waits for the packet that shows it
    /// was done. The dialog ends with OK when such a packet arrives (it goes into result.Wrapped) or the user presses
    /// Changed/Done, with Cancel when the user cancels, and with Abort when timeoutMs passes first.
    /// </summary>
    public class FormDialogWait : Form
    {
        readonly PacketQueue packetQueue;
        readonly Wrapper<ExchangeType> result;
        readonly MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessage;
        readonly Type expectedType;
        readonly DateTime deadline;

        readonly Label labelRemaining;
        readonly Timer timer;

        /// <param name="packetQueue">where the awaited packet arrives; null to wait for the user only</param>
        /// <param name="prompt">what the user is to do</param>
        /// <param name="timeoutMs">how long to wait</param>
        /// <param name="result">receives the packet that ended the wait (null if the user ended it)</param>
        /// <param name="hint">a second line of text, or null</param>
        /// <param name="expectedNetworkMessage">the network message awaited, or null</param>
        /// <param name="expectedType">the ExchangeType awaited (e.g. typeof(ReqTypeIAm)), or null</param>
        public FormDialogWait(PacketQueue packetQueue, string prompt, int timeoutMs, Wrapper<ExchangeType> result, string hint = null,
            MessageTypeNet.NETWORK_MESSAGE_TYPE? expectedNetworkMessage = null, Type expectedType = null)
        {
            this.packetQueue = packetQueue;
            this.result = result;
            this.expectedNetworkMessage = expectedNetworkMessage;
            this.expectedType = expectedType;
            // The deadline is fixed at construction, so time spent before the dialog shows counts
            // against timeoutMs. It follows the wall clock, so changing the system time moves it.
            deadline = DateTime.Now.AddMilliseconds(timeoutMs);

            Text = "Waiting for the device";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;
            ClientSize = new Size(420, 150);

            Label labelPrompt = new Label();
            labelPrompt.Text = prompt;
            labelPrompt.Location = new Point(12, 12);
            labelPrompt.Size = new Size(396, 36);
            Controls.Add(labelPrompt);

            Label labelHint = new Label();
            labelHint.Text = hint ?? "";
            labelHint.Location = new Point(12, 50);
            labelHint.Size = new Size(396, 30);
            Controls.Add(labelHint);

            labelRemaining = new Label();
            labelRemaining.Location = new Point(12, 84);
            labelRemaining.Size = new Size(396, 18);
            Controls.Add(labelRemaining);

            Button buttonDone = new Button();
            buttonDone.Text = "Changed/Done";
            buttonDone.Location = new Point(210, 112);
            buttonDone.Size = new Size(100, 25);
            buttonDone.Click += (sender, e) => Finish(DialogResult.OK);
            Controls.Add(buttonDone);

            Button buttonCancel = new Button();
            buttonCancel.Text = "Cancel";
            buttonCancel.Location = new Point(316, 112);
            buttonCancel.Size = new Size(92, 25);
            buttonCancel.Click += (sender, e) => Finish(DialogResult.Cancel);
            Controls.Add(buttonCancel);
            CancelButton = buttonCancel;

            timer = new Timer();
            timer.Interval = 200;
            timer.Tick += (sender, e) => Poll();
            // The first poll at Load fills the time-left label before the first tick and catches a
            // packet already queued.
            Load += (sender, e) =>
            {
                Poll();
                timer.Start();
            };
            FormClosed += (sender, e) => timer.Stop();
        }

        void Poll()
        {
            if (packetQueue != null)
            {
                ExchangeType exch;
                // Drains the queue on every poll. This loop keeps no packet that is not awaited.
                while ((exch = packetQueue.WaitForExchange(0, false, false, false, null, null, null)) != null)
                {
                    if (IsAwaited(exch))
                    {
                        result.Wrapped = exch;
                        Finish(DialogResult.OK);
                        return;
                    }
                }
            }

            // The queue is checked before the deadline, so a packet that is in by the last poll
            // ends with OK rather than Abort.
            TimeSpan left = deadline - DateTime.Now;
            if (left <= TimeSpan.Zero)
            {
                Finish(DialogResult.Abort);
                return;
            }
            // Rounded up: 0.3 s left shows as 1 s, so the label never reads 0 while waiting.
            labelRemaining.Text = string.Format("Time left: {0:0} s", Math.Ceiling(left.TotalSeconds));
        }

        bool IsAwaited(ExchangeType exch)
        {
            if (expectedType != null && !expectedType.IsInstanceOfType(exch))
            {
                return false;
            }
            if (expectedNetworkMessage != null)
            {
                MessageTypeNet net = exch.bacnetInPacket?.bacnetMessage as MessageTypeNet;
                if (net == null || net.messageType != expectedNetworkMessage.Value)
                {
                    return false;
                }
            }
            // With both expectations set, a packet must match both. With neither set, none
            // matches, and only the user or the timeout ends the dialog.
            return expectedType != null || expectedNetworkMessage != null;
        }

        void Finish(DialogResult dr)
        {
            timer.Stop();
            // Setting DialogResult closes the modal dialog. Once it is closed or disposed, a late
            // call only stops the timer.
            if (!IsDisposed && Visible)
            {
                DialogResult = dr;
            }
        }
    }
}
