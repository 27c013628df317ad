/*
 * Turns hex text of AES cipher bytes back into its UTF-8 string with a fixed key and IV, and gives
 * the agent folder where result files are written and read. Common.DecryptString hands its
 * argument straight to SysazoEncryption.DecryptString.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace PelneZa
{
    public static class Common
    {
        //The agent folder: the folder of the agent's assembly.
        public static string GetCurrentPath
        {
            get { return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); }
        }

        public static string DecryptString(string encryptedText)
        {
            return SysazoDDCPro.SysazoEncryption.DecryptString(encryptedText);
        }
    }
}

namespace SysazoDDCPro
{
    public static class SysazoEncryption
    {
        //AES-128-CBC, PKCS7 padding; the encrypted value is the hex text of the cipher bytes.
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("SysazoDDCProKey1");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("SysazoDDCProIV01");

        public static string DecryptString(string encryptedText)
        {
            // Two hex digits make one byte, so "0aff" gives { 0x0A, 0xFF }. With an odd length the
            // integer division drops the last digit. A character that isn't hex makes
            // Convert.ToByte throw FormatException.
            byte[] cipher = new byte[encryptedText.Length / 2];
            for (int i = 0; i < cipher.Length; i++)
            {
                cipher[i] = Convert.ToByte(encryptedText.Substring(2 * i, 2), 16);
            }
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, IV))
            {
                // Aes.Create defaults to CBC with PKCS7, and TransformFinalBlock strips the
                // padding. A cipher that isn't a whole number of 16-byte blocks throws
                // CryptographicException, which ClassifySelected catches before keeping the
                // password as given.
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }
    }
}
