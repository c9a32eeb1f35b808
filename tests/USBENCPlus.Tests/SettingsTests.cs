/*
 * Checks IniFile reads and writes on a temporary file, and the EncodeText and DecodeText round
 * trip. The assembly attribute turns off parallel runs for every test class, since the tests share
 * Util's statics and the settings file.
 */
using System;
using System.Collections;
using System.IO;
using USBENC.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace USBENCPlus.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void IniFileReadsAndWritesThroughWin32API()
        {
            String path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "USBENC+.ini");
            IniFile ini = new IniFile(path, Util.sAppliTitle);
            IniFile other = new IniFile(path, "other");
            // Building an IniFile is expected to create the file and its new folder.
            Assert.True(File.Exists(path));

            ini.addKey("inquire", "0");
            ini.addKey("count", 12);
            ini.addKey("log_file", "ログ フォルダ");
            other.addKey("inquire", "1");
            ini.addKey("INQUIRE", "2");

            // Key names match without regard to case, so writing INQUIRE replaced inquire's value,
            // while the other section keeps its own.
            Assert.Equal("2", ini.getKeyString("inquire", "x"));
            Assert.Equal("1", other.getKeyString("Inquire", "x"));
            Assert.Equal("ログ フォルダ", ini.getKeyString("log_file", ""));
            Assert.Equal("x", ini.getKeyString("missing", "x"));
            Assert.Equal(12, ini.getKeyInt("count", 0));
            // A value that is not a number yields the default, here 7.
            Assert.Equal(7, ini.getKeyInt("log_file", 7));
            Assert.Equal(7, ini.getKeyInt("missing", 7));

            Hashtable keys = ini.getKeyList();
            // Three keys remain, since INQUIRE replaced inquire rather than adding a fourth.
            Assert.Equal(3, keys.Count);
            Assert.Equal("ログ フォルダ", keys["log_file"]);

            ini.delKey("inquire");
            Assert.Equal("x", ini.getKeyString("inquire", "x"));
            Assert.Equal("1", other.getKeyString("inquire", "x"));

            other.delKey("inquire");
            Assert.Empty(other.getKeyList());
        }

        [Fact]
        public void EncodedTextRoundTripsAndUnencodedTextPassesThrough()
        {
            String encoded = Util.EncodeText("パス word", "key");
            Assert.NotEqual("パス word", encoded);
            Assert.Equal("パス word", Util.DecodeText(encoded, "key"));
            // "00000000" is valid Base64 but decodes to only 6 bytes, too few for the 16-byte IV,
            // so it comes back unchanged.
            Assert.Equal("00000000", Util.DecodeText("00000000", "key"));
        }
    }
}
