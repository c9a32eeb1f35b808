// Stand-in for the encryption program USBENC.exe, which can't be had here. It does only what
// USBENCPlus asks of it: `USBENC.exe [-d] -e <password> <file>` encrypts <file> with AES under a key
// derived from the password (PBKDF2, random salt) into <file>.uenc, written as salt, IV, cipher
// text; -d then deletes <file>. On any failure it prints "Error" and leaves <file> as it was.
using System;
using System.IO;
using System.Security.Cryptography;

namespace USBENCStandIn
{
    class Program
    {
        static int Main(string[] args)
        {
            bool delete = false, created = false;
            String password = null, file = null, output = null;
            try
            {
                for (int i = 0; i < args.Length; i++)
                {
                    if (args[i] == "-d")
                    {
                        delete = true;
                    }
                    else if (args[i] == "-e")
                    {
                        password = args[++i];
                    }
                    else if (file == null)
                    {
                        file = args[i];
                    }
                    else
                    {
                        throw new ArgumentException(args[i]);
                    }
                }
                output = file + ".uenc";
                using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(password, 16, 10000))
                using (Aes aes = Aes.Create())
                using (FileStream input = new FileStream(file, FileMode.Open, FileAccess.Read))
                using (FileStream stream = new FileStream(output, FileMode.CreateNew))
                {
                    created = true;
                    aes.Key = derive.GetBytes(32);
                    stream.Write(derive.Salt, 0, derive.Salt.Length);
                    stream.Write(aes.IV, 0, aes.IV.Length);
                    using (CryptoStream crypt = new CryptoStream(stream, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        input.CopyTo(crypt);
                    }
                }
                if (delete)
                {
                    File.Delete(file);
                }
                return 0;
            }
            catch
            {
                try
                {
                    if (created)
                    {
                        File.Delete(output);
                    }
                }
                catch
                {
                }
                Console.WriteLine("Error");
                return 1;
            }
        }
    }
}
