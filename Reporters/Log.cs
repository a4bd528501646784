using System;
using System.Windows.Forms;

namespace Reporters
{
   /// <summary>
   /// Wrap in a using block so each push here is paired with exactly one pop on Dispose, even if
   /// the body throws.
   /// </summary>
   public class LogStep : IDisposable
   {
   public LogStep()
      {
      Reports.MessageLogStepPush(4);
      }

   void IDisposable.Dispose()
      {
      Reports.MessageLogStepPop();
      }
   }
}
