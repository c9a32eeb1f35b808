/*
 * Drives Watcher's non-public Encode and ShowDialog nested classes through reflection, against
 * real files in a fresh temporary folder for each test, then checks the resulting files and log
 * lines. xUnit builds a new instance per test, so the folder and log path differ between tests.
 * Some tests change shared state, namely the settings INI beside the program and Util's Lite
 * statics, and restore it in finally blocks; this relies on parallel test runs being turned off
 * for the assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using USBENC.Appli;
using USBENC.Common;
using Xunit;

namespace USBENCPlus.Tests
{
    /// <summary>
    /// Watcher's own Encode class with the USBENC.exe stand-in beside the tests.
    /// </summary>
    public class EncodeTests
    {
        private readonly String dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly String log;

        public EncodeTests()
        {
            Directory.CreateDirectory(dir);
            log = Path.Combine(dir, "log", "user.log");
        }

        private String NewFile(String name, int size)
        {
            String path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, new byte[size]);
            return path;
        }

        private static void RunEncode(String path, String inquire, String logFile)
        {
            // Encode is non-public, so its type is found and its constructor called by reflection
            // with the path, the inquire value and the log file path.
            Type type = typeof(Watcher).GetNestedType("Encode", BindingFlags.NonPublic);
            Object enc = Activator.CreateInstance(type, path, inquire, logFile);
            type.GetMethod("runEncode").Invoke(enc, null);
        }

        /// <summary>
        /// Watcher's delete prompt for a name too long to encrypt, answered Yes.
        /// </summary>
        private static void DeleteWithPrompt(String path)
        {
            Type type = typeof(Watcher).GetNestedType("ShowDialog", BindingFlags.NonPublic);
            Object prompt = Activator.CreateInstance(type, path, "ファイル/フォルダ名", path, MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
            // A Windows Forms timer ticks on this thread's message loop, which the modal prompt
            // keeps pumping, so the Tick handler can find and click Yes while show blocks.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms)
                {
                    foreach (Control control in form.Controls)
                    {
                        if (control.Text == "Yes")
                        {
                            ((Button)control).PerformClick();
                            return;
                        }
                    }
                }
            };
            timer.Start();
            // show returns only after the prompt closes; the timer is disposed afterwards so it
            // stops looking for buttons.
            type.GetMethod("show").Invoke(prompt, null);
            timer.Dispose();
        }

        private String Log()
        {
            // The log is read with code page 932 so its Japanese labels compare equal.
            return File.ReadAllText(log, Encoding.GetEncoding(932));
        }

        [Fact]
        public void PathsQueuedFromSeveralWatcherThreadsAreAllKept()
        {
            Type type = typeof(Watcher).GetNestedType("EncWait", BindingFlags.NonPublic);
            // GetUninitializedObject skips EncWait's constructor, so the stack set next is the
            // only state add has.
            Object wait = FormatterServices.GetUninitializedObject(type);
            Stack<String> stack = new Stack<String>();
            type.GetField("stack", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(wait, stack);
            Action<String> add = (Action<String>)Delegate.CreateDelegate(typeof(Action<String>), wait, type.GetMethod("add"));

            Thread[] threads = new Thread[4];
            // The barrier releases the four threads together so their add calls overlap; 4 ×
            // 100000 gives the 400000 entries expected if none is lost.
            Barrier start = new Barrier(threads.Length);
            for (int i = 0; i < threads.Length; i++)
            {
                threads[i] = new Thread(() =>
                {
                    start.SignalAndWait();
                    for (int j = 0; j < 100000; j++)
                    {
                        add("file");
                    }
                });
                threads[i].Start();
            }
            foreach (Thread thread in threads)
            {
                thread.Join();
            }
            Assert.Equal(400000, stack.Count);
        }

        [Fact]
        public void EncryptsWithTheStoredPasswordAndLogs()
        {
            IniFile settings = new IniFile(Util.INI_FILE, Util.sAppliTitle);
            // The encoded password goes into the real settings file beside the program, and the
            // finally block removes it again.
            settings.addKey("password", Util.EncodeText("pass word", "<PASSWORD_CRYPT_KEY>"));
            try
            {
                String path = NewFile("a.txt", 100);
                // inquire "0" is expected to encrypt without asking, leave only the .uenc file and
                // log a line tagged 暗号.
                RunEncode(path, "0", log);
                Assert.False(File.Exists(path));
                Assert.True(File.Exists(path + ".uenc"));
                Assert.Contains("\t暗号\t" + path, Log());
            }
            finally
            {
                settings.delKey("password");
            }
        }

        [Fact]
        public void InquireOneOnlyLogsACopy()
        {
            String path = NewFile("b.txt", 100);
            // With inquire "1" the file is expected to stay unencrypted and be logged as 複製.
            RunEncode(path, "1", log);
            Assert.True(File.Exists(path));
            Assert.False(File.Exists(path + ".uenc"));
            Assert.Contains("\t複製\t" + path, Log());
        }

        [Fact]
        public void FailuresAreLogged()
        {
            String gone = Path.Combine(dir, "gone.txt");
            RunEncode(gone, "0", log);
            Assert.Contains("\t失敗\t" + gone, Log());

            // A 200-character folder plus a 64-character file name makes a path too long to
            // encrypt; the file stays, and the log names only the file.
            String longPath = NewFile(Path.Combine(new String('d', 200), new String('f', 60) + ".txt"), 100);
            RunEncode(longPath, "0", log);
            Assert.True(File.Exists(longPath));
            Assert.Contains("\t失敗\t" + new String('f', 60) + ".txtのフォルダ名もしくはファイル名が長すぎる為暗号化できません。", Log());
            DeleteWithPrompt(longPath);
            Assert.False(File.Exists(longPath));
            // A file that can't be deleted is left, and the program goes on.
            DeleteWithPrompt("/proc/self/status");
            Assert.True(File.Exists("/proc/self/status"));

            String failing = NewFile("c.txt", 100);
            // A folder already named c.txt.uenc blocks the output file, so encryption fails and
            // the original must survive.
            Directory.CreateDirectory(failing + ".uenc");
            RunEncode(failing, "0", log);
            Assert.True(File.Exists(failing));
            Assert.Contains("\t失敗\t" + failing, Log());
        }

        [Fact]
        public void LiteEditionSkipsALargerFile()
        {
            Util.isLite = true;
            long limit = Util.lLiteLimit;
            // A 50-byte limit falls between the two files, so the 100-byte file is over it and the
            // 10-byte one under it.
            Util.lLiteLimit = 50;
            try
            {
                String large = NewFile("large.txt", 100);
                String small = NewFile("small.txt", 10);
                RunEncode(large, "0", null);
                RunEncode(small, "0", null);
                Assert.True(File.Exists(large));
                Assert.False(File.Exists(large + ".uenc"));
                Assert.True(File.Exists(small + ".uenc"));
            }
            finally
            {
                // Util's statics are shared by every test, so they are put back even when an
                // assertion fails.
                Util.isLite = false;
                Util.lLiteLimit = limit;
            }
        }
    }
}
