using System;
using System.Collections;
using System.Text;

namespace USBENC.Common
{
  /**
   * iniファイルの操作をするクラス
   */
  class IniFile
  {
    //iniファイルのパス
    private String INI_FILE;
    //iniファイル内のアプリケーションの名前
    private String APP_NAME;

    private StringBuilder sb;

    /**
     * コンストラクタ
     * 
     * @param sFile iniファイルのパス
     * @param sAppliName iniファイル内のアプリケーションの名前
     **/
    public IniFile(String sFile, String sAppliName)
    {
      // The constructor creates the INI file right away, so every later read and write has a file
      // to work on.
      INI_FILE = sFile;
      APP_NAME = sAppliName;
      Util.createFile(INI_FILE);
    }

    private Object thisLock = new Object();

    /**
     * キーを追加する
     * 
     * @param sKey キー
     * @param sValue 値
     */
    public void addKey(String sKey, String sValue)
    {
      // One lock per instance keeps the Win32 profile calls of several threads from overlapping.
      lock (thisLock)
      {
        Win32API.WritePrivateProfileString(APP_NAME, sKey, sValue, INI_FILE);
      }
    }

    /**
     * キーを追加する
     * 
     * @param sKey キー
     * @param iValue 値
     */
    public void addKey(String sKey, int iValue)
    {
      lock (thisLock)
      {
        Win32API.WritePrivateProfileString(APP_NAME, sKey, iValue.ToString(), INI_FILE);
      }
    }

    /**
     * 文字列を取得する
     * 
     * @param sKey キー
     * @param sDefault キーがないとき、デフォルト値
     */
    public String getKeyString(String sKey, String sDefault)
    {
      lock (thisLock)
      {
        // The buffer is shared per instance, so it is only filled and read inside the lock. Values
        // longer than the 1024 capacity come back cut short.
        sb = new StringBuilder(1024);
        Win32API.GetPrivateProfileString(APP_NAME, sKey, sDefault, sb, (uint)sb.Capacity, INI_FILE);
        return sb.ToString();
      }
    }

    /**
     * 数値を取得する
     * 
     * @param sKey キー
     * @param iDefault キーがないとき、デフォルト値
     */
    public int getKeyInt(String sKey, int iDefault)
    {
      lock (thisLock)
      {
        return (int)Win32API.GetPrivateProfileInt(APP_NAME, sKey, iDefault, INI_FILE);
      }
    }

    /**
     * キー記述を削除する
     * 
     * @param sKey キー
     */
    public void delKey(String sKey)
    {
      lock (thisLock)
      {
        // Passing null as the value removes the key line from the section.
        Win32API.WritePrivateProfileString(APP_NAME, sKey, null, INI_FILE);
      }
    }

    /**
     * キーリストを取得する
     * 
     * @return ハッシュテーブル
     */
    public Hashtable getKeyList()
    {
      Hashtable ht = new Hashtable();

      byte[] retVal = new byte[1024];
      // A null key name returns every key name in the section, each ended by a NUL character.
      uint ret = Win32API.GetPrivateProfileStringByByteArray(APP_NAME, null, "default", retVal, (uint)retVal.Length, INI_FILE);
      // A section without keys returns zero, so the table stays empty.
      if (ret == 0)
      {
        return ht;
      }

      // One less than the returned count drops the final NUL before splitting.
      String list = System.Text.Encoding.Default.GetString(retVal, 0, (int)ret - 1);

      String[] lists = list.Split(new Char[] { '\0' });

      foreach (String value in lists)
      {
        // Each key is read again one by one; a duplicate name would make Hashtable.Add throw.
        ht.Add(value, getKeyString(value, ""));
      }

      return ht;
    }
  }
}
