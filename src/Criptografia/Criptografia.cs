/*
 * Encrypts strings with AES-CBC into Base64 and decrypts them back, using UTF-8 for the text. The
 * key and IV are derived once from fixed strings: 32 bytes from SHA-256 select AES-256, and MD5's
 * 16 bytes match the AES block size that CBC needs for the IV.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Criptografia
{
    public static class Criptografia
    {
        public static readonly byte[] Key = SHA256.HashData(Encoding.UTF8.GetBytes("Criptografia.Key"));
        public static readonly byte[] IV = MD5.HashData(Encoding.UTF8.GetBytes("Criptografia.IV"));

        public static string EncryptString(string texto, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                // EncryptCbc pads with PKCS7 by default, so a 5-byte text becomes one 16-byte
                // block.
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(texto), iv));
            }
        }

        public static string DecryptString(string textoCifrado, byte[] key, byte[] iv)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(textoCifrado), iv));
            }
        }
    }
}
