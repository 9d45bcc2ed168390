using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace VConfigData
{
    /// <summary>
    /// Class that supports running code where the MUTEX has been freed 
    /// even if it is stated in the code that it should be locked.
    /// </summary>
    public class ServerThreading
    {
        public delegate void VoidDelegate();

        /// <summary>
        /// Handler that allows users to back up their global thread variables
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="storage"></param>
        public delegate void BackUpEventhandler(object sender, Dictionary<string, object> storage);

        /// <summary>
        /// Event that can be subscribed to enable users to back up thread variables when leaving the MUTEX-locked execution.
        /// This means that this code can access the same resources as refernence counters, etc.
        /// </summary>
        public static event BackUpEventhandler BackupThreadState = null;

        /// <summary>
        /// Event that can be subscribed to enable users to resture thread variables when re-entering the MUTEX-locked execution.
        /// This means that this code can access the same resources as refernence counters, etc.
        /// </summary>
        public static event BackUpEventhandler RestoreThreadState = null;

        /// <summary>
        /// Process-wide lock; threadlocked is shared by all threads, not per thread.
        /// </summary>
        private static Mutex mutex = new Mutex();
        private static bool threadlocked = false;

        public static void AquireThreadLock()
        {
            mutex.WaitOne();
            threadlocked = true;
            // The holder runs above normal priority and drops below normal after release.
            Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
        }

        public static void FreeThreadLock()
        {
            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
            threadlocked = false;
            // ReleaseMutex throws ApplicationException unless called on the thread that acquired
            // the mutex.
            mutex.ReleaseMutex();
        }

        /// <summary>
        /// A ThreadStatic initializer runs on one thread only; other threads see null, hence the
        /// check in PushThreadSafety.
        /// </summary>
        [ThreadStatic]
        private static Stack<bool> threadsafety = new Stack<bool>();

        public static void PushThreadSafety(bool b)
        {
            if (threadsafety == null)
                threadsafety = new Stack<bool>();

            threadsafety.Push(b);
        }

        public static void PopThreadSafety()
        {
            threadsafety.Pop();
        }

        public static void RunThreadLockFree(VoidDelegate method)
        {
            // The lock is released only if this thread's stack has a true and no false; any pushed
            // false keeps it held.
            if (threadlocked && threadsafety != null && threadsafety.Contains(true) && !threadsafety.Contains(false))
            {
                // The same dictionary goes to both events, so restore sees what backup stored.
                Dictionary<string, object> storage = new Dictionary<string, object>();
                if (BackupThreadState != null)
                    BackupThreadState(null, storage);
                FreeThreadLock();

                try
                {
                    // Nested calls inside method see false and run without releasing the lock
                    // again.
                    PushThreadSafety(false);
                    method();
                }
                finally
                {
                    // Runs even if method throws, so the caller always holds the lock again before
                    // state is restored.
                    PopThreadSafety();
                    AquireThreadLock();
                    if (RestoreThreadState != null)
                        RestoreThreadState(null, storage);
                }
            }
            else
            {
                method();
            }
        }
    }
}
