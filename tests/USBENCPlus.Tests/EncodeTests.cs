using System;
using System.IO;
using System.Reflection;
using System.Text;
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
            Type type = typeof(Watcher).GetNestedType("Encode", BindingFlags.NonPublic);
            Object enc = Activator.CreateInstance(type, path, inquire, logFile);
            type.GetMethod("runEncode").Invoke(enc, null);
        }

        private String Log()
        {
            return File.ReadAllText(log, Encoding.GetEncoding(932));
        }

        [Fact]
        public void EncryptsWithTheStoredPasswordAndLogs()
        {
            IniFile settings = new IniFile(Util.INI_FILE, Util.sAppliTitle);
            settings.addKey("password", Util.EncodeText("pass word", "<PASSWORD_CRYPT_KEY>"));
            try
            {
                String path = NewFile("a.txt", 100);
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

            String longPath = NewFile(Path.Combine(new String('d', 200), new String('f', 60) + ".txt"), 100);
            RunEncode(longPath, "0", log);
            Assert.True(File.Exists(longPath));
            Assert.Contains("\t失敗\t" + new String('f', 60) + ".txtのフォルダ名もしくはファイル名が長すぎる為暗号化できません。", Log());

            String failing = NewFile("c.txt", 100);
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
                Util.isLite = false;
                Util.lLiteLimit = limit;
            }
        }
    }
}
