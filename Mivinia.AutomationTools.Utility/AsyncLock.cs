using System.Threading.Tasks;

namespace Mivinia.AutomationTools.Utility
{
   /// <summary>
   /// Enables asynchronous lock to shared resource.
   /// </summary>
   public class AsyncLock
   {
      #region Fields.
      private readonly AsyncSemaphore semaphore = new AsyncSemaphore(1);
      #endregion
      #region Methods.
      /// <summary>
      /// Enters synchronized mode.
      /// </summary>
      public Task<OperationHandle> Enter()
      {
         // The monitor makes TryEnter's count check and its wait a single step for callers of
         // these members.
         lock (semaphore)
         {
            return semaphore.WaitAsync();
         }
      }
      /// <summary>
      /// Enters synchronized mode.
      /// </summary>
      public bool TryEnter(out OperationHandle releaser)
      {
         lock (semaphore)
         {
            if (semaphore.AvailableCount > 0)
            {
               // The count was seen above zero under the monitor, so this wait is expected to
               // finish without blocking.
               releaser = semaphore.WaitAsync().Result;
               return true;
            }

            releaser = null;

            return false;
         }
      }
      #endregion
      #region Properties.
      /// <summary>
      /// Gets whether the lock occupied or not.
      /// </summary>
      public bool IsLocked
      {
         get
         {
            lock (semaphore)
            {
               // This is only a snapshot.
               return semaphore.AvailableCount == 0;
            }
         }
      }
      #endregion
   }
}
