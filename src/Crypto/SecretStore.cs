/*
 * Decrypts a fixed byte block once, when the class is first used, and returns it as two UTF-16
 * strings. The static constructor passes the block to Decrypt, which gets its TripleDES decryptor
 * from CreateCipherProvider. The constructor then sets the encoding that both getters read with.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Crypto
{
    internal sealed class SecretStore
    {
        internal static byte[] encryptedBytes;
        internal static Encoding textEncoding;

        static SecretStore() {
            encryptedBytes = Decrypt(new byte[] { 0x3B, 0xDE, 0x29, 0x53, 0xFA, 0x02, 0x61, 0x3A, 0xD2, 0x2D, 0x9C, 0xDB, 0xF0, 0x11, 0xF6, 0xD5, 0xCD, 0xDD, 0x55, 0xF8, 0xA8, 0x28, 0xD2, 0x35, 0xEA, 0x96, 0x6D, 0xB3, 0x59, 0xD6, 0x0D, 0x0E, 0x90, 0xB2, 0x08, 0xFB, 0x99, 0x7B, 0xD9, 0x21, 0x02, 0x0D, 0x94, 0x9E, 0x1D, 0x65, 0x1C, 0x62 });
            textEncoding = Encoding.Unicode;
        }

        internal static string GetSecondPart()
        {
            // Bytes 16 to 41 decode as 13 UTF-16 characters, so the decrypted block must hold at
            // least 42 bytes.
            return textEncoding.GetString(encryptedBytes, 16, 26);
        }

        internal static string GetFirstPart()
        {
            // The first 16 bytes decode as 8 UTF-16 characters.
            return textEncoding.GetString(encryptedBytes, 0, 16);
        }

        internal static byte[] Decrypt(byte[] data)
        {
            return ((TripleDESCryptoServiceProvider)CreateCipherProvider()).CreateDecryptor().TransformFinalBlock(data, 0, data.Length);
        }

        internal static Object CreateCipherProvider()
        {
            var provider = new TripleDESCryptoServiceProvider();
            provider.Key = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x0F, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };
            // The IV is the executing assembly's public key token, so decryption depends on the
            // key the assembly is signed with.
            provider.IV = System.Reflection.Assembly.GetExecutingAssembly().GetName().GetPublicKeyToken();
            return provider;
        }
    }
}
