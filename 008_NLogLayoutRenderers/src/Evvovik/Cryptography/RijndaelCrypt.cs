/*
 * Encrypts strings into byte arrays with a Rijndael cipher built from the class's fixed key and
 * IV, and decrypts such arrays back into strings. Each instance builds one algorithm object and
 * one encryptor in its constructor, and every Encrypt call on that instance reuses that encryptor.
 * Decrypt is static: on each call it builds its own algorithm and decryptor from the same static
 * key and IV, so it needs no instance. In both directions, text passes through a stream writer or
 * reader layered over a CryptoStream and a MemoryStream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Evvovik.Cryptography
{
    class RijndaelCrypt
    {
        private System.Security.Cryptography.Rijndael _rijndael;
        /// <summary>
        /// 32 bytes, so the algorithm runs with a 256-bit key; Encrypt and Decrypt both read this
        /// array, which is what lets one undo the other.
        /// </summary>
        private static readonly byte[] Key = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        /// <summary>
        /// 16 bytes, matching the 128-bit block size that Rijndael.Create uses by default; the IV
        /// setter rejects a length that differs from the block size.
        /// </summary>
        private static readonly byte[] Iv = { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        private ICryptoTransform _encryptor;

        public RijndaelCrypt()
        {
            _rijndael = System.Security.Cryptography.Rijndael.Create();
            _rijndael.Key = Key;
            _rijndael.IV = Iv;
            // Built once and shared by every Encrypt call on this instance, so Encrypt depends on
            // the constructor having set Key and IV first.
            _encryptor = _rijndael.CreateEncryptor(_rijndael.Key, _rijndael.IV);
        }

        /// <summary>
        /// The encryptor and algorithm are released only when the garbage collector finalizes the
        /// instance, since the class has no Dispose.
        /// </summary>
        ~RijndaelCrypt()
        {
            _encryptor.Dispose();
            _rijndael.Dispose();
        }

        public byte[] Encrypt(string plainText)
        {
            // An empty string is rejected with the same ArgumentNullException as null, so empty
            // text cannot be encrypted.
            if (plainText == null || plainText.Length <= 0)
                throw new ArgumentNullException("plainText");

            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");

            if (Iv == null || Iv.Length == 0)
                throw new ArgumentNullException("Iv");

            byte[] encryptedBytes;

            using (var memoryStream = new MemoryStream())
            {
                using (var cryptoStream = new CryptoStream(memoryStream, _encryptor, CryptoStreamMode.Write))
                {
                    using (var streamWriter = new StreamWriter(cryptoStream))
                    {
                        streamWriter.Write(plainText);
                    }
                    // Read only after the writer's using block ends, which flushes the writer and
                    // closes the CryptoStream so the final padded block reaches the MemoryStream;
                    // ToArray still works on a closed MemoryStream. With the default PKCS7
                    // padding, 5 bytes of text give 16 bytes of output and 16 bytes give 32.
                    encryptedBytes = memoryStream.ToArray();
                }
            }
            return encryptedBytes;
        }

        public static string Decrypt(byte[] cipherText)
        {
            if (cipherText == null || cipherText.Length == 0)
                throw new ArgumentNullException("cipherText");

            if (Key == null || Key.Length == 0)
                throw new ArgumentNullException("Key");

            if (Iv == null || Iv.Length == 0)
                throw new ArgumentNullException("Iv");
            string plaintext;

            // A fresh algorithm per call, so Decrypt shares no transform with any instance's
            // Encrypt.
            using (var rijAlg = Rijndael.Create())
            {
                rijAlg.Key = Key;
                rijAlg.IV = Iv;

                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherText))
                {
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // ReadToEnd pulls the bytes through the decryptor; input whose length
                            // is not a multiple of 16 bytes fails with a CryptographicException
                            // instead of returning text.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            return plaintext;
        }
    }
}
