/*
 * Watches free disk space for registered paths and raises OverflowAlarm when one drops to its
 * threshold. start creates a 15-second timer whose handler checks every watch order in turn. The
 * first path at or below its threshold stops the timer and raises the alarm once with that path,
 * so start must be called again to resume checks. Watch orders carry an owner token, which lets an
 * owner drop all of its orders in one call. All state is static and shared by every caller.
 */
using System;

using System.Timers;
using System.Runtime.InteropServices;

using Synopsis.Globals;

using System.IO;
using System.Collections;

namespace Synopsis.IndexerCore
{
    public class MemObserver
    {
        /// <summary>
        /// Check interval in milliseconds, 15 seconds.
        /// </summary>
        const int checkEveryMs = 15000;

        public static event DangerousLevelHandler OverflowAlarm;
        

        /// <summary>
        /// Win32 call that returns nonzero on success and gives the bytes free for the caller, the
        /// total size and the total free bytes.
        /// </summary>
        [DllImport("kernel32", CharSet = CharSet.Auto)]
        private static extern int GetDiskFreeSpaceEx(string lpDirectoryName, out ulong lpFreeBytesAvailable, out ulong lpTotalNumberOfBytes, out ulong lpTotalNumberOfFreeBytes);

       /// <summary>
       /// The one shared timer; it is null before start and after stop.
       /// </summary>
       private static System.Timers.Timer checkTimer = null;

        public static void start()
        {
            try
            {
                MemObserver.checkTimer = new Timer(checkEveryMs);
                MemObserver.checkTimer.Elapsed += new ElapsedEventHandler(checkTimer_Elapsed);
                MemObserver.checkTimer.Start();
            }
            catch (Exception e)
            {
                Logging.errMsg("could not start", e);
            }
        }

        public static void stop()
        {
            try
            {
                if (MemObserver.checkTimer != null)
                {
                    MemObserver.checkTimer.Stop();
                    MemObserver.checkTimer.Dispose();
                    MemObserver.checkTimer = null;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not stop check hd", e);
            }

        }

        struct WatchOrder
        {
            public string token;
            public string path;
            public int warnOnFreeMb;
        }
        /// <summary>
        /// Shared between callers and the timer thread; every access locks the list itself.
        /// </summary>
        static ArrayList watchOrders = new ArrayList();
        public static void removeWatchOrderAll(string token)
        {
            try
            {
                if (watchOrders != null)
                {
                    lock (watchOrders)
                    {
                        // The index only moves on when nothing was removed, because RemoveAt
                        // shifts the next item into slot i.
                        int i = 0;
                        while (i < watchOrders.Count)
                        {
                            WatchOrder wo = (MemObserver.WatchOrder)watchOrders[i];
                            if (wo.token == token)
                            {
                                watchOrders.RemoveAt(i);
                            }
                            else
                            {
                                i++;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not remove watch order", e);
            }
        }

        public static void addWatchOrder(string token, string path, int warnOnFreeMb)
        {
            try
            {
                MemObserver.WatchOrder wo = new MemObserver.WatchOrder();
                wo.token  = token;
                wo.path = path;
                wo.warnOnFreeMb = warnOnFreeMb;
                lock (watchOrders)
                {
                    watchOrders.Add(wo);
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not add watch order", e);
            }
        }

        private static void checkTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // The timer is paused during the check so checks don't overlap; it is started
                // again at the end unless an alarm fired.
                checkTimer.Stop();
                if (watchOrders != null)
                {
                    lock (watchOrders)
                    {
                        foreach (MemObserver.WatchOrder wo in watchOrders)
                        {
                            int freeMb = MemObserver.getFreeMb(wo.path);

                            // A failed check (-1) never alarms, and the threshold is inclusive:
                            // 500 MB free with warnOnFreeMb 500 raises the alarm.
                            if (freeMb >= 0 && freeMb <= wo.warnOnFreeMb)
                            {
                                // stop disposes and clears the timer, and the return skips the
                                // restart, so one alarm stops all watching.
                                MemObserver.stop();
                                MemObserver.OnOverflowAlarm(wo.path);
                                return;
                            }
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                Logging.errMsg("failed to check hd", e1);
            }
            try
            {
                MemObserver.checkTimer.Start();
            }
            catch (Exception e10)
            {
                Logging.errMsg("could not restart check timer", e10);
            }

        }

        private static int getFreeMb(string path)
        {
            try
            {
                if (Directory.Exists(path))
                {
                    ulong free, totalBytes, totalFreeBytes;
                    // A failed call (0) counts as a failed check.
                    if (GetDiskFreeSpaceEx(path, out free, out totalBytes, out totalFreeBytes) == 0)
                    {
                        return -1;
                    }
                    // The bytes available to the caller, in whole MB. For example, 5 GB gives 5120.
                    return (int)(free / (1024 * 1024));
                }
                else
                {
                    Logging.warnMsg("dir did not exist when checking for free space" + path, null);
                    return -1;
                }
            }
            catch (Exception e)
            {
                Logging.errMsg("could not check free mem", e);
                return -1;
            }
        }
       
        /// <summary>
        /// Runs the handlers on the timer thread while the watchOrders lock is still held.
        /// </summary>
        private static void OnOverflowAlarm(string path)
        {
            if (OverflowAlarm != null)
            {
                OverflowAlarm(path);
            }
        }
    }


}
