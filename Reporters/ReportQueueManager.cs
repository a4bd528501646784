using System.Collections.Generic;

namespace Reporters
   {
   class ReportQueueManager
   {
   ReportQueue<string> diagnosticLog = new ReportQueue<string>();
   List<string> duplicateList;

   /// <summary>
   /// Duplicate checking is on only when checkDupes is true; otherwise duplicateList stays null.
   /// </summary>
   internal ReportQueueManager(bool checkDupes = false)
      {
      if (checkDupes)
         {
         duplicateList = new List<string>();
         }
      }

   internal void AddQueue(string msg)
      {
      // The list never shrinks, so a message already dequeued is still rejected later.
      if (duplicateList != null)
         {
         if (duplicateList.Contains(msg))
            return;    // msg was already queued.
         duplicateList.Add(msg); // Nope, add it.
         }

      diagnosticLog.myEnqueue(msg);
      }

   public int Count
      {
      get
         {
         return diagnosticLog.Count;
         }
      }

   public string DeQueue()
      {
      return diagnosticLog.Dequeue();
      }
   }
   }
