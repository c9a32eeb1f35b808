/*
 * Watches drive roots for newly created files and encrypts each one by running an external
 * program, logging every outcome. The Watch thread polls the drive list on a timer and attaches
 * one FileSystemWatcher to each eligible drive root. Each Created event pushes the path onto the
 * EncWait stack. EncWait filters the paths and starts one Encode thread per file, which waits for
 * the file to be released, applies the stored or asked-for choice, caps concurrent encryptions at
 * five, runs the program and writes a tab-separated log line. The tray calls StopWatch, ReWatch,
 * StopOnce and SetCheckState to change what is watched, and the static counters and flags are
 * shared by all of these threads.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Threading;
using System.Diagnostics;
using System.Windows.Forms;
using System.Runtime.Remoting;
using USBENC.Common;
using USBENC.MyForm;

namespace USBENC
{
    namespace Appli
    {
        public class Watcher
        {
            private const String lockFile = "USBENC+.lock";
            private const String TMP_FILE_EXT = ".usbenctemp";
            private const String ENC_FILE_EXT = ".uenc";
            private const String PROPERTY_FILE_NAME = "usbenc.properties";
            private const String ENC_DIRC_EXT = ".osd";

            private FileSystemWatcher fsw;
            private TaskTray task;

            /// <summary>
            /// Guards encTable, which maps each path being encrypted to its start time. Encode
            /// waits while it holds five or more entries.
            /// </summary>
            private static Object lockEncTable = new Object();
            private static Hashtable encTable = new Hashtable();
            /// <summary>
            /// iEncCount, threadCount and iDlgCount are changed only through Interlocked. While
            /// iDlgCount is non-zero, the shared progress dialog dlg is shown.
            /// </summary>
            private static int iEncCount = 0;
            private static int threadCount = 0;
            private static int iDlgCount = 0;
            /// <summary>
            /// isEnc and isAll hold the last encrypt/skip answer and whether it applies to all
            /// files. They are shared by every Encode thread and are written only while encLock is
            /// held.
            /// </summary>
            private static bool isEnc = true;
            private static bool isAll = false;
            /// <summary>
            /// thisLock serializes the Watch scan with StopWatch. encLock lets only one Encode
            /// thread at a time pass the decision phase. logLock serializes appends to the log
            /// file.
            /// </summary>
            private static Object thisLock = new Object();
            private static Object encLock = new Object();
            private static Object logLock = new Object();
            /// <summary>
            /// _NoLook holds drive root names that StopWatch took out of watching. driveHash maps
            /// those names to the free space recorded when they were stopped, or to the string "0"
            /// for a drive waiting on an eject form.
            /// </summary>
            private ArrayList _NoLook = new ArrayList();
            private Hashtable driveHash = new Hashtable();
            private static EncodeNowDialog dlg = new EncodeNowDialog();

            /// <summary>
            /// After a non-removable drive is stopped, waitDisp counts the Watch passes left at the
            /// slower interval. waitTime is the pause in milliseconds between Watch passes.
            /// </summary>
            private int waitDisp = 0;
            private int waitTime = 500;
            /// <summary>
            /// Set by ReWatch to force one full scan, and cleared by Watch when that scan ends.
            /// </summary>
            private bool onceCheckFdd;

            /// <summary>
            /// stopList holds directory paths paused by StopOnce. Files whose full path contains
            /// one of them are not encrypted. driveList holds the active watchers and stays null
            /// until Watch starts.
            /// </summary>
            private static ArrayList stopList = new ArrayList();
            private static ArrayList driveList = null;

            /// <summary>
            /// Single long-lived worker. It pops queued paths, filters them, and starts one Encode
            /// thread per accepted file. The stack is pushed from watcher event threads and popped
            /// here, each under a lock on the stack.
            /// </summary>
            private class EncWait
            {
                /// <summary>
                /// Kept in a field so the catch block can push the same path back for a retry.
                /// </summary>
                private FileInfo file;
                private Stack<String> stack = new Stack<String>();
                private IEnumerator stop;
                private Encode enc;
                /// <summary>
                /// Holds the worker thread first, then is overwritten with each Encode thread it
                /// starts.
                /// </summary>
                private Thread thread;
                private delegate void FocusDelegate();

                public EncWait()
                {
                    // The worker starts as soon as the object is built, and Watcher builds it as a
                    // field initializer.
                    thread = new Thread(new ThreadStart(Start));
                    thread.Start();
                }

                public void Start()
                {
                    while (true)
                    {
                        try
                        {


                            // The dialog tracks iDlgCount, which Encode raises just before it runs
                            // the program and lowers when it finishes.
                            dlg.SetShow(iDlgCount != 0);

                            while (stack.Count > 0)
                            {

                                dlg.SetShow(iDlgCount != 0);

                                // The pop is locked because add pushes from watcher event threads
                                // at the same time.
                                lock (stack)
                                {
                                    file = new FileInfo(stack.Pop());
                                }
                                // Skips the properties file and any name containing the encrypted,
                                // folder or temporary extension. The program's own output, such as
                                // a.txt becoming a.txt.uenc, raises a Created event too, and this
                                // test keeps that output from being queued again.
                                if (file.Exists && !file.Name.Equals(PROPERTY_FILE_NAME) &&
                                        file.Name.IndexOf(ENC_FILE_EXT) <= -1 && file.Name.IndexOf(ENC_DIRC_EXT) <= -1 &&
                                        file.Name.IndexOf(TMP_FILE_EXT) <= -1 && !Util.isSystemFile(file, FileAttributes.System))
                                {
                                    bool bStop = false;

                                    // Copying to an array lets StopOnce and StartOnce change the
                                    // list while it is being scanned.
                                    stop = stopList.ToArray().GetEnumerator();
                                    while (stop.MoveNext())
                                    {
                                        if (file.FullName.IndexOf(stop.Current.ToString()) > -1)
                                        {
                                            bStop = true;
                                            break;
                                        }
                                    }
                                    if (!bStop)
                                    {
                                        // Read again for each file, so a changed setting applies
                                        // at once. The value "2" makes Encode ask per file. "0"
                                        // sets isEnc to true and "1" sets it to false; for "1",
                                        // Encode logs the file as copied and does not run the
                                        // program.
                                        String inquire = Util.GetIniFileKey(true, Util.INI_FILE, "inquire", "2");
                                        if (!inquire.Equals("2"))
                                        {
                                            isEnc = inquire.Equals("0");
                                        }

                                        String logFile = null;
                                        // The log path is stored text-encoded under log_file. When
                                        // that key is empty, Util.LOG_DIRC is used and written
                                        // back encoded for next time.
                                        if (!Util.isLite && Util.SAVE_LOG)
                                        {
                                            logFile = Util.GetIniFileKey(false, Util.INI_LOGF, "log_file", "");
                                            if (logFile.Equals(""))
                                            {
                                                logFile = Util.LOG_DIRC;
                                                IniFile ini = new IniFile(Util.INI_LOGF, Util.sAppliTitle);
                                                ini.addKey("log_file", Util.EncodeText(logFile, "<LOG_CRYPT_KEY>"));
                                            }
                                            else
                                            {
                                                logFile = Util.DecodeText(logFile, "<LOG_CRYPT_KEY>");
                                            }
                                            // The user name and ".log" are joined directly to the
                                            // stored value, so that value must end with a
                                            // separator to name a file inside the folder.
                                            logFile += Environment.UserName + ".log";
                                        }

                                        // One thread per accepted file. The concurrency cap is
                                        // applied inside Encode, not here.
                                        enc = new Encode(file.FullName, inquire, logFile);
                                        thread = new Thread(new ThreadStart(enc.runEncode));
                                        thread.Start();
                                    }
                                }
                            }
                            // Polls every half second when idle. TrimExcess releases the capacity
                            // left after a burst of events.
                            Thread.Sleep(500);
                            lock (stack)
                            {
                                stack.TrimExcess();
                            }
                        }
                        catch
                        {
                            try
                            {
                                // On any error in the loop, the current path is retried after ten
                                // seconds by pushing it back.
                                Thread.Sleep(10000);
                                lock (stack)
                                {
                                    stack.Push(file.FullName);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Reached when the retry push fails, for example before any file
                                // was popped. The failure is printed and written to the log, and
                                // errors while writing are ignored.
                                if (file != null)
                                {
                                    Console.WriteLine(file.FullName);
                                }
                                Console.WriteLine(ex.ToString());
                                try
                                {
                                    String logFile = null;
                                    if (!Util.isLite && Util.SAVE_LOG)
                                    {
                                        // The log file is worked out as in the loop above, so the
                                        // failure line below is written while logging is on.
                                        logFile = Util.GetIniFileKey(false, Util.INI_LOGF, "log_file", "");
                                        if (logFile.Equals(""))
                                        {
                                            logFile = Util.LOG_DIRC;
                                            IniFile ini = new IniFile(Util.INI_LOGF, Util.sAppliTitle);
                                            ini.addKey("log_file", Util.EncodeText(logFile, "<LOG_CRYPT_KEY>"));
                                        }
                                        else
                                        {
                                            logFile = Util.DecodeText(logFile, "<LOG_CRYPT_KEY>");
                                        }
                                        logFile += Environment.UserName + ".log";
                                    }

                                    lock (logLock)
                                    {
                                        if (!Util.isLite && Util.SAVE_LOG)
                                        {
                                            if (!new FileInfo(logFile).Directory.Exists)
                                            {
                                                new FileInfo(logFile).Directory.Create();
                                            }
                                            if (!Util.isLite && Util.SAVE_LOG && new FileInfo(logFile).Directory.Exists)
                                            {
                                                // Appends a line of timestamp, the failure tag and
                                                // the path, separated by tabs, in the same encoding
                                                // every log write in this file uses.
                                                using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                                {
                                                    String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t失敗\t" + file.FullName;
                                                    writer.WriteLine(str);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                }

                /// <summary>
                /// Called from FileCreateEventHandler for each Created event. Only the push is done
                /// here, so the watcher thread returns quickly.
                /// </summary>
                public void add(String path)
                {
                    try
                    {
                        lock (stack)
                        {
                            stack.Push(path);
                        }
                    }
                    catch (Exception e)
                    {
                        Console.WriteLine(e.ToString());
                    }
                }
            }

            /// <summary>
            /// Building a Watcher therefore starts the queue worker before the constructor body
            /// runs.
            /// </summary>
            private EncWait encWait = new EncWait();
            private Hashtable waitTable = new Hashtable();

            private bool isCheckState = true;

            /// <summary>
            /// One queued file's job, run on its own thread by EncWait. Success is judged by
            /// whether the encrypted file appears next to the source.
            /// </summary>
            private class Encode
            {
                private ProcessStartInfo psi;
                private Process process;
                private String sFilePath, inquire, logFile;

                public Encode(String sFilePath, String inquire, String logFile)
                {
                    this.sFilePath = sFilePath;
                    this.inquire = inquire;
                    this.logFile = logFile;
                }

                /// <summary>
                /// Quotes one argument so the Windows command-line parser reads it back unchanged.
                /// Backslashes are doubled only before a quote or at the end. For a\"b the first
                /// backslash is counted, then the quote adds 1*2+1 = 3 backslashes, which gives
                /// "a\\\"b". For C:\x\ the trailing backslash is doubled, which gives "C:\x\\".
                /// </summary>
                private static String QuoteArgument(String arg)
                {
                    StringBuilder sb = new StringBuilder("\"");
                    int backslashes = 0;
                    foreach (char c in arg)
                    {
                        if (c == '\\')
                        {
                            backslashes++;
                            continue;
                        }
                        sb.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                        backslashes = 0;
                        sb.Append(c);
                    }
                    sb.Append('\\', backslashes * 2);
                    sb.Append('"');
                    return sb.ToString();
                }

                public void runEncode()
                {
                    // threadCount, iDlgCount and iEncCount are changed with Interlocked, so
                    // concurrent threads lose no updates.
                    Interlocked.Increment(ref Watcher.threadCount);
                    bool bLog = false;
                    bool bEnc = false;
                    try
                    {
                        // Waits until the file is no longer locked by its writer. If it stays
                        // locked, nothing is encrypted or logged.
                        if (!Util.WaitUnLock(sFilePath))
                        {
                            Console.WriteLine("・ロック開放失敗=>" + sFilePath);
                            return;
                        }
                        Console.WriteLine("・ロック開放成功=>" + sFilePath);

                        // In the lite build, files larger than Util.lLiteLimit bytes are skipped
                        // without a log line.
                        if (Util.isLite && new FileInfo(sFilePath).Length > Util.lLiteLimit)
                        {
                            return;
                        }

                        lock (encLock)
                        {
                            // Everything in this block runs under encLock, so only one file at a
                            // time is asked about or waits for a free slot.
                            if (!File.Exists(sFilePath))
                            {
                                lock (logLock)
                                {
                                    if (!Util.isLite && Util.SAVE_LOG)
                                    {
                                        if (!new FileInfo(logFile).Directory.Exists)
                                        {
                                            new FileInfo(logFile).Directory.Create();
                                        }
                                        if (new FileInfo(logFile).Directory.Exists)
                                        {
                                            using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                            {
                                                String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t失敗\t" + sFilePath;
                                                writer.WriteLine(str);
                                                bLog = true;
                                            }
                                        }
                                    }
                                }
                                return;
                            }

                            Thread.Sleep(10);
                            // The dialog is shown again unless an apply-to-all answer was given
                            // while the progress dialog is still open.
                            if (inquire.Equals("2"))
                            {
                                if (!isAll || !dlg.IsOpen())
                                {
                                    FuncEncDialog dialog = new FuncEncDialog(sFilePath);
                                    DialogResult result = dialog.ShowDialog(new Form());

                                    // OK encrypts this file. Yes encrypts this one and applies to
                                    // all. No skips this one and applies to all. Any other result
                                    // skips just this file.
                                    isEnc = result == DialogResult.OK || result == DialogResult.Yes;
                                    isAll = result == DialogResult.Yes || result == DialogResult.No;
                                }
                            }
                            // Paths over 245 characters are not encrypted. When the user is asked
                            // per file, they are also offered deletion of the file.
                            if (isEnc && new FileInfo(sFilePath).FullName.Length > 245)
                            {
                                if (inquire.Equals("2"))
                                {
                                    StringBuilder sb = new StringBuilder();
                                    sb.Append("フォルダ名もしくはファイル名が長すぎる為暗号化できません。\n");
                                    sb.Append("以下のファイルを削除してもよろしいですか？\n");
                                    // Names up to 53 characters are shown whole. A 60-character
                                    // name shows its first 53 characters followed by "...".
                                    if (new FileInfo(sFilePath).Name.Length <= 53)
                                    {
                                        sb.Append("[" + new FileInfo(sFilePath).Name + "]");
                                    }
                                    else
                                    {
                                        sb.Append("[" + new FileInfo(sFilePath).Name.Substring(0, 53) + "...]");
                                    }
                                    ShowDialog sd = new ShowDialog(sFilePath, "ファイル/フォルダ名", sb.ToString(), MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                                    // The question runs on its own thread, so this thread logs and
                                    // returns, and encLock is released without waiting for the
                                    // answer.
                                    Thread thread = new Thread(new ThreadStart(sd.show));
                                    thread.Start();
                                }

                                if (!new FileInfo(logFile).Directory.Exists)
                                {
                                    new FileInfo(logFile).Directory.Create();
                                }
                                if (new FileInfo(logFile).Directory.Exists)
                                {
                                    using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                    {
                                        String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t失敗\t" + new FileInfo(sFilePath).Name + "のフォルダ名もしくはファイル名が長すぎる為暗号化できません。";
                                        writer.WriteLine(str);
                                        bLog = true;
                                    }
                                }
                                return;
                            }

                            // At most five encryptions run at once. Because encLock is held while
                            // waiting, every other new file waits behind this one.
                            while (Watcher.encTable.Count >= 5)
                            {
                                Thread.Sleep(100);
                            }

                            // Checked again because the file may have been deleted during the
                            // dialog or the wait.
                            if (!File.Exists(sFilePath))
                            {
                                lock (logLock)
                                {
                                    if (!Util.isLite && Util.SAVE_LOG)
                                    {
                                        if (!new FileInfo(logFile).Directory.Exists)
                                        {
                                            new FileInfo(logFile).Directory.Create();
                                        }
                                        if (new FileInfo(logFile).Directory.Exists)
                                        {
                                            using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                            {
                                                String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t失敗\t" + sFilePath;
                                                writer.WriteLine(str);
                                                bLog = true;
                                            }
                                        }
                                    }
                                }
                                return;
                            }
                            // Raised here and lowered only in the finally at the end, which runs
                            // on every path after this point.
                            Interlocked.Increment(ref Watcher.iDlgCount);
                            dlg.SetShow(iDlgCount != 0);
                            // The decision is kept for this file, as isEnc may change once the
                            // lock is released.
                            bEnc = isEnc;
                        }

                        try
                        {
                            // Files that are not encrypted are logged as copies. The three-second
                            // sleep keeps iDlgCount raised, and with it the progress dialog,
                            // before the finally lowers it.
                            if (inquire.Equals("1") || !bEnc)
                            {
                                if (!Util.isLite && Util.SAVE_LOG)
                                {
                                    if (!new FileInfo(logFile).Directory.Exists)
                                    {
                                        new FileInfo(logFile).Directory.Create();
                                    }
                                    lock (logLock)
                                    {
                                        using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                        {
                                            String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t複製\t" + sFilePath;
                                            writer.WriteLine(str);
                                            bLog = true;
                                        }
                                    }
                                }
                                Thread.Sleep(3000);
                                return;
                            }
                            bool bFail = false;
                            String output = null;
                            try
                            {
                                // The stored password is text-encoded in the ini and decoded here.
                                // It is quoted like the path, so a password containing spaces
                                // stays one argument.
                                String pass = Util.DecodeText(Util.GetIniFileKey(true, Util.INI_FILE, "password", "00000000"), "<PASSWORD_CRYPT_KEY>");

                                lock (lockEncTable)
                                {
                                    // Adding the entry fills one of the five slots counted above.
                                    // Hashtable.Add throws if the same path is already present.
                                    Watcher.encTable.Add(sFilePath, Util.GetNowTime("yyyy/MM/dd HH:mm:ss"));
                                }
                                Interlocked.Increment(ref Watcher.iEncCount);

                                psi = new ProcessStartInfo();
                                psi.FileName = Util.USBENC;
                                psi.RedirectStandardInput = false;
                                psi.RedirectStandardOutput = true;
                                psi.UseShellExecute = false;
                                psi.CreateNoWindow = false;
                                // Passes the flags, the quoted password and the quoted path as
                                // separate arguments.
                                psi.Arguments = "-d -e " + QuoteArgument(pass) + " " + QuoteArgument(sFilePath);
                                process = Process.Start(psi);
                                // Reading all output before WaitForExit keeps the child from
                                // blocking on a full output pipe.
                                output = process.StandardOutput.ReadToEnd().Trim();
                                process.WaitForExit();
                                bFail = output.Equals("Error");
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.StackTrace);
                                throw e;
                            }
                            finally
                            {
                                // Runs even if the process failed to start, so the slot and count
                                // are always given back.
                                Interlocked.Decrement(ref Watcher.iEncCount);
                                lock (lockEncTable)
                                {
                                    Watcher.encTable.Remove(sFilePath);
                                }
                                if (process != null)
                                {
                                    process.Dispose();
                                }
                            }

                            try
                            {
                                // Replaces the earlier output test. Success means the encrypted
                                // copy exists, for example E:\a.txt producing E:\a.txt.uenc.
                                bFail = !new FileInfo(sFilePath + ENC_FILE_EXT).Exists;
                                lock (logLock)
                                {
                                    if (!Util.isLite && Util.SAVE_LOG)
                                    {
                                        if (!new FileInfo(logFile).Directory.Exists)
                                        {
                                            new FileInfo(logFile).Directory.Create();
                                        }
                                        if (new FileInfo(logFile).Directory.Exists)
                                        {
                                            using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                            {
                                                String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t" + (!bFail ? "暗号" : "失敗") + "\t" + sFilePath;
                                                writer.WriteLine(str);
                                                bLog = true;
                                            }
                                        }
                                    }
                                }
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine(e.StackTrace);
                            }
                        }
                        finally
                        {
                            Interlocked.Decrement(ref Watcher.iDlgCount);
                        }
                    }
                    catch
                    {
                        // bLog records whether a line was already written for this file. A failure
                        // logged earlier is therefore not logged twice.
                        if (!bLog)
                        {
                            lock (logLock)
                            {
                                if (!Util.isLite && Util.SAVE_LOG)
                                {
                                    if (!new FileInfo(logFile).Directory.Exists)
                                    {
                                        new FileInfo(logFile).Directory.Create();
                                    }
                                    if (new FileInfo(logFile).Directory.Exists)
                                    {
                                        using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                        {
                                            String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t失敗\t" + sFilePath;
                                            writer.WriteLine(str);
                                            bLog = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    finally
                    {
                        // threadCount counts Encode threads still running, decremented here on
                        // every exit.
                        Interlocked.Decrement(ref Watcher.threadCount);
                    }
                    lock (lockEncTable)
                    {
                        IEnumerator it = Watcher.encTable.Keys.GetEnumerator();
                        while (it.MoveNext())
                        {
                            String key = (String)it.Current;
                            if (Watcher.encTable[key] == null || Watcher.encTable[key].Equals(""))
                            {
                                Watcher.encTable.Remove(key);
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Shows a yes/no message box on its own thread and deletes the file when Yes is
            /// chosen.
            /// </summary>
            private class ShowDialog
            {
                private String sFilePath, title, message;
                private MessageBoxButtons mbb;
                private MessageBoxIcon mbi;

                public ShowDialog(String sFilePath, String title, String message, MessageBoxButtons mbb, MessageBoxIcon mbi)
                {
                    this.sFilePath = sFilePath;
                    this.title = title;
                    this.message = message;
                    this.mbb = mbb;
                    this.mbi = mbi;
                }

                public void show()
                {
                    if (DialogResult.Yes.Equals(MessageBox.Show(message, title, mbb, mbi)))
                    {
                        // Deletion is repeated until the file is gone. If the file is locked or
                        // read-only, File.Delete throws and the file is left as it is.
                        try
                        {
                            while (File.Exists(sFilePath))
                            {
                                File.Delete(sFilePath);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                        }
                    }
                }
            }

            /// <summary>
            /// Application.Run blocks and runs the message loop on this thread, so the constructor
            /// does not return until that loop ends. The tray icon and eject forms depend on this
            /// loop.
            /// </summary>
            public Watcher()
            {
                task = new TaskTray(this);

                Thread thread = new Thread(new ThreadStart(this.Watch));
                thread.Start();
                Application.Run();
            }

            /// <summary>
            /// Returns the live list of watchers, not a copy. It is null until Watch has started.
            /// </summary>
            public static ArrayList GetWatchDriveList()
            {
                return driveList;
            }

            /// <summary>
            /// 監視しているフォルダの再確認
            /// </summary>
            public void ReWatch()
            {
                // Makes the next Watch pass scan all drives, including throttled removable ones.
                // Watchers on drives that are no longer ready are dropped.
                onceCheckFdd = true;

                IEnumerator it = driveList.ToArray().GetEnumerator();
                while (it.MoveNext())
                {
                    fsw = (FileSystemWatcher)it.Current;
                    if (!new DriveInfo(fsw.Path).IsReady)
                    {
                        fsw.Dispose();
                        driveList.Remove(fsw);
                    }
                }

                // Removes every stopped drive so it is watched again. The copy is iterated because
                // removing from an ArrayList while enumerating it would throw.
                it = _NoLook.ToArray().GetEnumerator();
                while (it.MoveNext())
                {
                    _NoLook.Remove((String)it.Current);
                }
            }

            /// <summary>
            /// ファイルの一時停止
            /// </summary>
            /// <param name="directory"></param>
            public static void StopOnce(DirectoryInfo directory)
            {
                // Takes effect for files popped after this call. EncWait compares by substring, so
                // files anywhere below the directory are held back.
                stopList.Add(directory.FullName);
            }

            public static void StartOnce(DirectoryInfo directory)
            {
                stopList.Remove(directory.FullName);
            }

            /// <summary>
            /// ファイル監視のスイッチ
            /// </summary>
            /// <param name="isCheckState"></param>
            public void SetCheckState(bool isCheckState)
            {
                // Only stops the Watch scan. Watchers already created keep raising events and
                // queuing files.
                this.isCheckState = isCheckState;
            }

            /// <summary>
            /// 取り出し待機フォルダ数の取得
            /// </summary>
            /// <returns></returns>
            public int GetWaitCount()
            {
                return waitTable.Keys.Count;
            }

            /// <summary>
            /// フォルダ監視先フォルダ削除
            /// </summary>
            /// <param name="sDrive"></param>
            public void StopWatch(String sDrive)
            {
                try
                {
                    lock (thisLock)
                    {
                        DriveInfo di = new DriveInfo(sDrive);
                        IEnumerator it = driveList.ToArray().GetEnumerator();
                        while (it.MoveNext())
                        {
                            fsw = (FileSystemWatcher)it.Current;
                            if (fsw.Path.Equals(sDrive))
                            {
                                if (!di.DriveType.ToString().Equals("Removable"))
                                {
                                    waitTime = 3000;
                                    waitDisp = 20;
                                    driveHash[sDrive] = di.TotalFreeSpace;
                                }
                                else if (Util.GetDrive(di)["DriveType"].Equals("2"))
                                {
                                    EjectDrive ej = new EjectDrive(sDrive, GetWaitCount());
                                    ej.SetClickEvent(ej_Click);
                                    ej.FormClosing += new System.Windows.Forms.FormClosingEventHandler(ej_FormClosing);
                                    ej.Show(task);
                                    waitTable[sDrive] = ej;
                                    driveHash[sDrive] = "0";
                                }
                                else
                                {
                                    driveHash[sDrive] = di.TotalFreeSpace;
                                }
                                // While the name is in _NoLook, Watch does not create a new
                                // watcher for it unless its free space changes.
                                _NoLook.Add(sDrive);
                                driveList.Remove(fsw);
                                fsw.Dispose();
                            }
                        }
                    }
                }
                catch { }
            }

            /// <summary>
            /// The form's Text is the drive name, which is the key used by waitTable and _NoLook.
            /// Clearing both lets the next Watch pass pick the drive up again.
            /// </summary>
            private void ej_FormClosing(Object sender, FormClosingEventArgs e)
            {
                EjectDrive target = (EjectDrive)sender;
                _NoLook.Remove(target.Text);
                waitTable.Remove(target.Text);
                target.Visible = false;
            }

            /// <summary>
            /// The click may come from a child control, so the chain is climbed to the top form to
            /// read the drive name.
            /// </summary>
            private void ej_Click(Object sender, EventArgs e)
            {
                Control ej = (Control)sender;
                while (ej.Parent != null)
                {
                    ej = ej.Parent;
                }

                IEnumerator it = waitTable.Values.GetEnumerator();
                while (it.MoveNext())
                {
                    EjectDrive target = (EjectDrive)it.Current;
                    if (target.Text.Equals(ej.Text))
                    {
                        _NoLook.Remove(target.Text);
                        waitTable.Remove(target.Text);
                        target.Visible = false;
                        // Leaving the loop right after removing avoids enumerating the Hashtable
                        // after it has changed, which would throw.
                        break;
                    }
                }
            }

            /// <summary>
            /// Polling loop that runs forever on its own thread. Each pass adds watchers for new
            /// eligible drives, drops watchers whose drive has gone, and then sleeps waitTime.
            /// </summary>
            public void Watch()
            {
                IniFile ini = new IniFile(Util.INI_LOGF, "USBENC+");
                String sExceptDrive = ini.getKeyString("ExceptDrive", Util.DefaultExceptDrive);
                String exceptDevice = ini.getKeyString("ExceptDevice", "");

                IniFile iniSettings = new IniFile(Util.INI_FILE, "USBENC+");

                driveList = new ArrayList();

                bool isrem, flg;
                IEnumerator it, it2;

                String strDriv;

                String fullPath;
                long freeArea;

                int lastTime = 1;
                while (true)
                {
                    if (isCheckState)
                    {
                        // When "fdd" is "0", or a ReWatch is pending, isrem is true. It is passed
                        // to Util.GetDriveList and also throttles type "2" drives below.
                        isrem = iniSettings.getKeyString("fdd", "1").Equals("0") || onceCheckFdd;

                        try
                        {
                            lock (thisLock)
                            {
                                bool rightNow = false;
                                // lastTime starts at 1, so the first pass and then every twentieth
                                // pass (1, 21, 41, ...) set rightNow.
                                if ((--lastTime) == 0)
                                {
                                    lastTime = 20;
                                    rightNow = true;
                                }
                                // 監視フォルダがあるか
                                foreach (DriveInfo drive in Util.GetDriveList(isrem))
                                {
                                    try
                                    {
                                        strDriv = drive.Name;
                                        flg = false;
                                        // Drives with an open eject form are left alone until that
                                        // form closes.
                                        foreach (EjectDrive ej in waitTable.Values)
                                        {
                                            if (ej != null && strDriv.Equals(ej.Text))
                                            {
                                                flg = true;
                                                break;
                                            }
                                        }
                                        if (flg)
                                        {
                                            continue;
                                        }
                                        // Drive C is always excluded. For ExceptDrive "D,E" the
                                        // list is "C,D,E", so the drive E:\ is skipped because its
                                        // letter is found.
                                        if (("C," + sExceptDrive).IndexOf(strDriv.Substring(0, 1)) > -1)
                                        {
                                            continue;
                                        }
                                        Hashtable dic = Util.GetDrive(drive);
                                        // Skips any drive whose device caption appears within the
                                        // ExceptDevice setting.
                                        if (dic != null && dic.ContainsKey("Caption") && exceptDevice.IndexOf(dic["Caption"].ToString()) > -1)
                                        {
                                            continue;
                                        }

                                        //リムーバブルドライブであれば
                                        //USBメモリであれば
                                        if (!onceCheckFdd)
                                        {
                                            // Type "2" drives are only looked at on rightNow
                                            // passes, unless a ReWatch forced this scan.
                                            if (isrem && Util.GetDrive(drive)["DriveType"].Equals("2") && !rightNow)
                                            {
                                                continue;
                                            }
                                        }
                                        //非ReadyならNextファイルへ
                                        if (!drive.IsReady)
                                        {
                                            // A drive that is not ready is cleared from _NoLook,
                                            // so it is treated as new when it returns.
                                            _NoLook.Remove(drive.Name);
                                            continue;
                                        }

                                        //リムーバブル、固定ディスクであれば
                                        if (!drive.DriveType.ToString().Equals("Removable") && !drive.DriveType.ToString().Equals("Fixed"))
                                        {
                                            _NoLook.Remove(drive.Name);
                                            continue;
                                        }

                                        // "複合ドライブ会社"の言語 CD-ROMを使ったソフトウェアを起動させる為。
                                        freeArea = drive.TotalFreeSpace;
                                        // For a stopped drive, a change in free space since
                                        // StopWatch means files were written. Watching then
                                        // resumes after a three-second settle. An unchanged drive
                                        // stays stopped.
                                        flg = false;
                                        it2 = _NoLook.ToArray().GetEnumerator();
                                        while (it2.MoveNext())
                                        {
                                            if (it2.Current.ToString().Equals(strDriv))
                                            {
                                                if (((long)driveHash[strDriv]) != freeArea)
                                                {
                                                    Thread.Sleep(3000);
                                                    if (!drive.IsReady)
                                                    {
                                                        break;
                                                    }
                                                    _NoLook.Remove(it2.Current);
                                                    if (!Util.isLite && Util.SAVE_LOG)
                                                    {
                                                        IniFile iniLog = new IniFile(Util.INI_LOGF, Util.sAppliTitle);
                                                        // Falls back to a built-in encoded default when
                                                        // log_file is not set.
                                                        String logFile = iniLog.getKeyString("log_file", "YDZ4090Wvuog+z7/LjrAyw==");

                                                        logFile = Util.DecodeText(logFile, "<LOG_CRYPT_KEY>") + Environment.UserName + ".log";
                                                        //Append
                                                        if (!Util.isLite && Util.SAVE_LOG)
                                                        {
                                                            using (StreamWriter writer = new StreamWriter(logFile, true, Encoding.GetEncoding(932)))
                                                            {
                                                                String str = Util.GetNowTime("yyyy/MM/dd HH:mm:ss") + "\t" + "　　" + "\t" + strDriv.Substring(0, 1) + "ドライブの残容量が変化したため監視を再開しました。";
                                                                writer.WriteLine(str);
                                                            }
                                                        }
                                                    }
                                                    break;
                                                }
                                                flg = true;
                                                break;
                                            }
                                        }
                                        if (flg)
                                        {
                                            continue;
                                        }


                                        //既に監視しているドライブであれば
                                        it2 = driveList.ToArray().GetEnumerator();
                                        while (it2.MoveNext())
                                        {
                                            fullPath = ((FileSystemWatcher)it2.Current).Path;
                                            if (fullPath.Equals(strDriv))
                                            {
                                                flg = true;
                                                break;
                                            }
                                        }
                                        if (flg)
                                        {
                                            continue;
                                        }

                                        // One watcher per drive root, covering all subfolders and
                                        // reporting only Created events. Its internal buffer is
                                        // 524288 bytes, that is 512 × 1024.
                                        this.fsw = new FileSystemWatcher();

                                        this.fsw.Path = strDriv;
                                        this.fsw.IncludeSubdirectories = true;
                                        this.fsw.EnableRaisingEvents = true;
                                        this.fsw.Created += new FileSystemEventHandler(FileCreateEventHandler);
                                        this.fsw.InternalBufferSize = 524288; //0.5MB
                                        this.fsw.Error += new ErrorEventHandler(OnError);

                                        driveList.Add(this.fsw);
                                        task.ShowBalloon(Util.sAppliTitle, "監視先のドライブを検知しました。\n\n一部のUSBメモリ付属のソフトウェアが起動しない場合があります。起動しない場合は、USBENC+の[監視の停止]操作を行った後、もう一度実行してください。");
                                    }
                                    catch (Exception)
                                    {
                                        // An error on one drive only pauses half a second, and the
                                        // scan moves on to the next drive.
                                        Thread.Sleep(500);
                                    }
                                }
                                // The one-time request is used up once the whole scan is done.
                                onceCheckFdd = false;

                                // 削除されたドライブリストの除去
                                it = driveList.ToArray().GetEnumerator();
                                while (it.MoveNext())
                                {
                                    fsw = (FileSystemWatcher)it.Current;
                                    if (!new DriveInfo(fsw.Path).IsReady)
                                    {
                                        _NoLook.Remove(fsw.Path);
                                        driveList.Remove(fsw);
                                        fsw.Dispose();
                                    }
                                }


                                it = _NoLook.ToArray().GetEnumerator();
                                while (it.MoveNext())
                                {
                                    strDriv = (String)it.Current;
                                    // Stopped drives that have gone away are forgotten, unless an
                                    // eject form still waits on them.
                                    if (waitTable[strDriv] == null && !new DriveInfo(strDriv).IsReady)
                                    {
                                        _NoLook.Remove(strDriv);
                                    }
                                }
                            }
                            // Counts down the slow passes set by StopWatch. After twenty passes
                            // the interval becomes 1000 ms, not the initial 500.
                            if (waitDisp != 0)
                            {
                                waitDisp--;
                                if (waitDisp == 0)
                                {
                                    waitTime = 1000;
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine(e.ToString());
                            Thread.Sleep(500);
                        }
                    }
                    // The sleep also happens while monitoring is switched off, so the loop keeps
                    // polling the flag.
                    Thread.Sleep(waitTime);
                }
            }

            private static void OnError(object source, ErrorEventArgs e)
            {
                // Only buffer overflows are reported, and only to the console. Events lost in an
                // overflow are never queued, so those files are not encrypted.
                if (e.GetException().GetType() == typeof(InternalBufferOverflowException))
                {
                    Console.WriteLine(
                        ("The file system watcher experienced an internal buffer overflow: " + e.GetException().Message));
                }
            }


            /// <summary>
            /// Runs on a watcher thread for every created path. All filtering is left to the
            /// EncWait worker.
            /// </summary>
            private void FileCreateEventHandler(Object source, FileSystemEventArgs e)
            {
                try
                {
                    encWait.add(e.FullPath);
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString());
                }
            }
        }
    }
}
