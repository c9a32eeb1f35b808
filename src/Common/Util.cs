/*
 * Holds the paths and flags the rest of the program reads, plus shared helpers: creating files,
 * reading INI keys, encrypting short strings, waiting for file locks and listing drives. The path
 * fields are built once from the program's base folder. SAVE_LOG, isLite and lLiteLimit are
 * mutable statics that every caller and thread sees. EncodeText and DecodeText pair up through
 * CreateAes, which always turns the same key string into the same AES key, while the IV travels at
 * the front of the Base64 text.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace USBENC.Common
{
    /// <summary>
    /// 設定ファイル、ドライブ、文字列暗号化などの共通処理
    /// </summary>
    class Util
    {
        /// <summary>
        /// アプリケーションのタイトル(iniファイルのセクション名、バルーンのタイトル)
        /// </summary>
        public const String sAppliTitle = "USBENC+";

        /// <summary>
        /// プログラムのフォルダ
        /// </summary>
        private static readonly String APP_DIRC = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// 設定のiniファイル(inquire、password、fdd)
        /// </summary>
        public static readonly String INI_FILE = Path.Combine(APP_DIRC, "USBENC+.ini");

        /// <summary>
        /// ログ設定のiniファイル(log_file、ExceptDrive、ExceptDevice)
        /// </summary>
        public static readonly String INI_LOGF = Path.Combine(APP_DIRC, "USBENC+Log.ini");

        /// <summary>
        /// ログの既定のフォルダ(末尾は区切り文字)
        /// </summary>
        public static readonly String LOG_DIRC = Path.Combine(APP_DIRC, "log") + Path.DirectorySeparatorChar;

        /// <summary>
        /// 暗号化プログラム
        /// </summary>
        public static readonly String USBENC = Path.Combine(APP_DIRC, "USBENC.exe");

        /// <summary>
        /// 監視しないドライブの既定値
        /// </summary>
        public const String DefaultExceptDrive = "";

        /// <summary>
        /// ログを保存するか
        /// </summary>
        public static bool SAVE_LOG = true;

        /// <summary>
        /// Lite版か
        /// </summary>
        public static bool isLite = false;

        /// <summary>
        /// Lite版で暗号化するファイルの最大サイズ(バイト)
        /// </summary>
        public static long lLiteLimit = 10 * 1024 * 1024;

        /// <summary>
        /// ファイルがなければ、フォルダとともに作成する
        /// </summary>
        public static void createFile(String sFile)
        {
            FileInfo fi = new FileInfo(sFile);
            // An existing file is left untouched, so its contents survive repeated calls.
            if (!fi.Exists)
            {
                // Directory.Create does nothing for a folder that already exists, so only missing
                // parents are made; it must come before Create, which cannot make a file in a
                // missing folder.
                fi.Directory.Create();
                // Create returns an open FileStream; closing it at once leaves an empty file and
                // frees the handle for later writers.
                fi.Create().Close();
            }
        }

        /// <summary>
        /// iniファイルの sAppliTitle セクションのキーの値を取得する
        /// </summary>
        /// <param name="bFlag">呼び出し元が渡す値。使用しない</param>
        public static String GetIniFileKey(bool bFlag, String sFile, String sKey, String sDefault)
        {
            // The section is always sAppliTitle, and a new IniFile is built on every call, so
            // nothing is cached between reads.
            return new IniFile(sFile, sAppliTitle).getKeyString(sKey, sDefault);
        }

        /// <summary>
        /// キー文字列から作った鍵でAES暗号化し、Base64にする(先頭16バイトはIV)
        /// </summary>
        public static String EncodeText(String sText, String sKey)
        {
            // Each fresh Aes object draws a random IV, so encrypting the same text twice gives
            // different Base64 strings that both decode with the same key string.
            using (Aes aes = CreateAes(sKey))
            using (ICryptoTransform enc = aes.CreateEncryptor())
            {
                byte[] data = Encoding.UTF8.GetBytes(sText);
                // The Aes default PKCS7 padding rounds the cipher up to the next multiple of 16:
                // the 9 UTF-8 bytes of "pass word" give 16 bytes, and exactly 16 bytes give 32.
                byte[] cipher = enc.TransformFinalBlock(data, 0, data.Length);
                // The layout is IV then cipher, and DecodeText relies on a 16-byte IV at offset 0;
                // for "pass word" that is 16 + 16 = 32 bytes, or 44 Base64 characters.
                byte[] all = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(all, 0);
                cipher.CopyTo(all, aes.IV.Length);
                return Convert.ToBase64String(all);
            }
        }

        /// <summary>
        /// EncodeText の逆。復号できない文字列はそのまま返す
        /// </summary>
        public static String DecodeText(String sText, String sKey)
        {
            try
            {
                // Text that is not valid Base64 throws FormatException here and falls to the
                // catch, which lets stored plain values pass through unchanged.
                byte[] all = Convert.FromBase64String(sText);
                using (Aes aes = CreateAes(sKey))
                {
                    byte[] iv = new byte[16];
                    // When the decoded bytes number fewer than 16, Array.Copy throws and the input
                    // comes back as is; "00000000" decodes to 6 bytes and takes this path.
                    Array.Copy(all, iv, iv.Length);
                    // This replaces the random IV that Aes.Create chose, so only the key string
                    // and the stored IV decide the result.
                    aes.IV = iv;
                    using (ICryptoTransform dec = aes.CreateDecryptor())
                    {
                        // The 16 IV bytes are skipped; a wrong key or damaged cipher normally
                        // fails the padding check and ends in the catch.
                        return Encoding.UTF8.GetString(dec.TransformFinalBlock(all, 16, all.Length - 16));
                    }
                }
            }
            catch
            {
                // Every exception lands here, so callers cannot tell a failed decryption from a
                // value that was never encrypted.
                return sText;
            }
        }

        /// <summary>
        /// Returns an Aes whose key is fixed by the key string and whose IV is random; the caller
        /// owns the object and disposes it.
        /// </summary>
        private static Aes CreateAes(String sKey)
        {
            Aes aes = Aes.Create();
            using (SHA256 sha = SHA256.Create())
            {
                // SHA-256 yields 32 bytes, so the key is always AES-256 whatever the length of the
                // key string.
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(sKey));
            }
            return aes;
        }

        /// <summary>
        /// 現在時刻を書式どおりに返す
        /// </summary>
        public static String GetNowTime(String sFormat)
        {
            // Uses local time; an invalid sFormat makes ToString throw FormatException.
            return DateTime.Now.ToString(sFormat);
        }

        /// <summary>
        /// ファイルを排他で開けるまで最大30秒待つ。開けたかファイルがなければ true
        /// </summary>
        public static bool WaitUnLock(String sFilePath)
        {
            // Sixty tries with a 500 ms pause after each failure bound the wait at about 30
            // seconds.
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    // FileShare.None fails while any other handle to the file is open, so success
                    // means no one else holds it; the stream is closed at once and nothing is read
                    // or written.
                    using (new FileStream(sFilePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        return true;
                    }
                }
                catch (FileNotFoundException)
                {
                    // A missing file or folder has no lock to wait for, so it counts as unlocked.
                    return true;
                }
                catch (DirectoryNotFoundException)
                {
                    return true;
                }
                catch (IOException)
                {
                    // Both catches above derive from IOException, so they must stay before this
                    // one, or a missing file would be retried for the full 30 seconds.
                    Thread.Sleep(500);
                }
            }
            // Reached only after all 60 tries hit an IOException; exceptions that are not
            // IOExceptions, such as UnauthorizedAccessException, are not caught and reach the
            // caller.
            return false;
        }

        /// <summary>
        /// ファイルが指定の属性を持つか
        /// </summary>
        public static bool isSystemFile(FileInfo file, FileAttributes attr)
        {
            // True only when every bit in attr is set: with Hidden | System, a file that is only
            // Hidden returns false, and an attr of zero always returns true.
            return (file.Attributes & attr) == attr;
        }

        /// <summary>
        /// ドライブの一覧。isrem が false ならリムーバブルドライブを除く
        /// </summary>
        public static List<DriveInfo> GetDriveList(bool isrem)
        {
            List<DriveInfo> list = new List<DriveInfo>();
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                // With isrem true every drive is kept; with false only drives of type Removable
                // are dropped, so fixed, optical and network drives stay.
                if (isrem || drive.DriveType != DriveType.Removable)
                {
                    list.Add(drive);
                }
            }
            return list;
        }

        /// <summary>
        /// ドライブの情報。"DriveType" は Windows のドライブ種別("2" リムーバブル、"3" 固定)、
        /// "Caption" はボリュームラベル(あるときのみ)
        /// </summary>
        public static Hashtable GetDrive(DriveInfo drive)
        {
            Hashtable ht = new Hashtable();
            // DriveType の値は Windows のドライブ種別コードと同じ
            ht["DriveType"] = ((int)drive.DriveType).ToString();
            // VolumeLabel throws on a drive that is not ready, so IsReady is checked first and &&
            // stops before the label is read; an empty label leaves Caption out.
            if (drive.IsReady && !String.IsNullOrEmpty(drive.VolumeLabel))
            {
                ht["Caption"] = drive.VolumeLabel;
            }
            // A missing Caption key reads back from the Hashtable as null, so callers must allow
            // for it.
            return ht;
        }
    }
}
