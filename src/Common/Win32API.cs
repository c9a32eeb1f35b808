/*
 * Declares the kernel32 INI profile functions that read and write settings files.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace USBENC.Common
{
    /// <summary>
    /// kernel32 のプロファイル(iniファイル)関数の宣言
    /// </summary>
    class Win32API
    {
        /// <summary>
        /// CharSet.Auto binds the Unicode entry points on current Windows, and SetLastError lets
        /// callers read the error code through Marshal.GetLastWin32Error after a false return.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

        /// <summary>
        /// Returns the number of characters copied, not counting the terminating null; nSize must
        /// match the StringBuilder's capacity.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern uint GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault, StringBuilder lpReturnedString, uint nSize, string lpFileName);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern uint GetPrivateProfileInt(string lpAppName, string lpKeyName, int nDefault, string lpFileName);

        /// <summary>
        /// ANSI版。戻り値のバイト列は呼び出し側で Encoding.Default により文字列にする
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringA", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern uint GetPrivateProfileStringByByteArray(string lpAppName, string lpKeyName, string lpDefault, byte[] lpReturnedString, uint nSize, string lpFileName);
    }
}
