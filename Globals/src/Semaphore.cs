using System;
using System.IO;
using System.Threading;

namespace Synopsis.Globals
{
   public enum SemaphoreState {eFree, eBusy, TAKEN=eBusy}

   /// <summary>
   /// A named lock held across processes: a lock on a file of that name in the temp folder.
   /// </summary>
   public class Semaphore
   {
      private FileStream lockFile;
      private SemaphoreState state=SemaphoreState.eFree;

      public Semaphore(string name)
      {
         lockFile=new FileStream(Path.Combine(Path.GetTempPath(),name+".lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.ReadWrite);
      }

      public SemaphoreState Status
      {
         get { return state; }
      }

      /// <summary>
      /// Throws when the lock is not had within ms milliseconds.
      /// </summary>
      public void take(int ms)
      {
         DateTime until=DateTime.Now.AddMilliseconds(ms);
         while (true)
         {
            try
            {
               lockFile.Lock(0,1);
               state=SemaphoreState.eBusy;
               return;
            }
            catch (IOException)
            {
               if (DateTime.Now>=until)
                  throw;
               Thread.Sleep(100);
            }
         }
      }

      public void release()
      {
         lockFile.Unlock(0,1);
         state=SemaphoreState.eFree;
      }

      public void close()
      {
         lockFile.Close();
         state=SemaphoreState.eFree;
      }
   }
}
