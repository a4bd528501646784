using System.Windows.Forms;

namespace Reporters
   {
   public class OurDelegates
      {
      private delegate void StoreTextDelegate(TextBox t, string msg);

      /// <summary>
      /// Each message is followed by a blank line, and the pink background marks that text was
      /// added.
      /// </summary>
      private void StoreText(TextBox t, string msg)
         {
         t.Text = t.Text + msg + System.Environment.NewLine + System.Environment.NewLine;
         t.BackColor = System.Drawing.Color.Pink;
         }

      internal void AddToTextBox(TextBox tb, string msg)
         {
         try
            {
            // Invoke runs StoreText on the thread that owns the box and waits for it; any
            // exception is swallowed.
            tb.Invoke(new StoreTextDelegate(StoreText), new object[2] { tb, msg });
            }
         catch
            {
            }
         }
      }
   }
