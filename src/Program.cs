/*
 * Allows only one running copy of the program: a per-session named mutex is taken first, then a
 * Global one shared across sessions, and the watcher is created only when both are held and no
 * other process shares this process name. Failing at the session step ends in a message box, while
 * failing at the global step waits and tries again.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Threading;

namespace USBENC
{
    class Program
    {
        internal const uint INVALID_FILE_ATTRIBUTES = 0xFFFFFFFF;

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int GetFileAttributes(string name);

        /// <summary>
        /// アプリケーションNAME
        /// </summary>
        private static String APP_NAME = "__USBENC_PLUS__";

        /// <summary>
        /// GLOBALアプリケーションNAME
        /// </summary>
        private static String GLOBAL_APP_NAME = "Global\\" + APP_NAME;

        /// <summary>
        /// GLOBALMUTEX
        /// </summary>
        private static Mutex globalMutexObject;

        /// <summary>
        /// MUTEX
        /// </summary>
        private static Mutex mutexObject;

        [STAThread]
        static void Main(string[] args)
        {
            mineSyncExec();
        }

        /// <summary>
        /// 同期処理
        /// </summary>
        private static void mineSyncExec()
        {
            try
            {
                mutexObject = new Mutex(false, APP_NAME);

                try
                {
                    // A zero timeout tests the mutex without waiting; when another instance holds
                    // it, WaitOne returns false, and the ReleaseMutex in the finally block then
                    // throws because this thread doesn't own it, which the outer catch turns into
                    // the multiple-launch message.
                    if (mutexObject.WaitOne(0, false))
                    {
                        globalSyncExec();
                    }
                }
                catch (AbandonedMutexException)
                {
                    // A previous instance ended without releasing the mutex, which now belongs
                    // to this thread, so this is no multiple launch.
                    globalSyncExec();
                }
                finally
                {
                    mutexObject.ReleaseMutex();
                }
            }
            catch
            {
                MessageBox.Show("多重起動は出来ません。");
                return;
            }
            finally
            {
                mutexObject.Close();
            }
        }

        /// <summary>
        /// global同期処理
        /// </summary>
        private static void globalSyncExec()
        {
            Boolean retryFlag = true;

            // Each pass makes a new handle to the Global mutex and closes it in the finally block,
            // so a failed pass holds nothing before the next try.
            do
            {
                try
                {
                    globalMutexObject = new Mutex(false, GLOBAL_APP_NAME);

                    // The count includes this process, so a value above one means another copy
                    // with the same name is running, and the throw sends the pass to the 5-second
                    // wait.
                    if (System.Diagnostics.Process.GetProcessesByName(System.Diagnostics.Process.GetCurrentProcess().ProcessName).Length > 1)
                    {
                        throw new Exception();
                    }

                    try
                    {
                        if (globalMutexObject.WaitOne(0, false))
                        {
                            //少しだけスリープ
                            System.Threading.Thread.Sleep(1 * 1000);

                            Application.EnableVisualStyles();
                            new USBENC.Appli.Watcher();

                            // The flag is cleared only after the Watcher constructor returns; if
                            // it throws, the loop waits and retries.
                            retryFlag = false;
                        }
                    }
                    finally
                    {
                        // When WaitOne returned false, this release throws because the mutex isn't
                        // owned, which also leads to the wait and another pass.
                        globalMutexObject.ReleaseMutex();
                    }
                }
                catch
                {
                    try
                    {
                        //少しだけスリープ
                        System.Threading.Thread.Sleep(5 * 1000);
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    try
                    {
                        if (globalMutexObject != null)
                            globalMutexObject.Close();
                    }
                    catch
                    {
                    }
                }
            } while (retryFlag);
        }
    }
}
