/*
 * Turns strings and byte arrays into Base64 ciphertext and back, using Rijndael in CBC mode with
 * PKCS7 padding. The constructor derives a 32-byte key and a 16-byte IV once from the configured
 * revision secret, and every encrypt and decrypt call reuses those two arrays. Encrypt and Decrypt
 * do the string and Base64 conversions, then pass the bytes to EncryptFromBytes or
 * DecryptFromBytes, which do the cipher work.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using xCommons.Extensions;
using xIdentityService.Configuration;
using xIdentityService.Interfaces;

namespace xIdentityService.Security
{
    public class XSecurityProvider : IXSecurityProvider
    {
        /// <summary>
        /// Holds the result of ToMd5String on the configured secret. Its UTF-8 bytes are the only
        /// source for both key and iv.
        /// </summary>
        private readonly string secretKey;
        private readonly byte[] iv;
        private readonly byte[] key;

        private readonly xCommons.Providers.XValidationProvider validationProvider;

        public XSecurityProvider(XIdentityServiceConfiguration identityConfiguration, xCommons.Providers.XValidationProvider validationProvider)
        {
            secretKey = identityConfiguration.XRevisionSecretKey.ToMd5String();

            this.validationProvider = validationProvider;

            byte[] rawIv = new byte[16];
            byte[] rawKey = new byte[32];

            byte[] rawSecretKey = Encoding.UTF8.GetBytes(secretKey);

            // Copies at most 16 bytes into the IV. If the secret has fewer bytes, the rest of the
            // IV stays zero, and any extra bytes are ignored.
            Array.Copy(rawSecretKey, rawIv, rawSecretKey.Length < rawIv.Length ? rawSecretKey.Length : rawIv.Length);

            iv = rawIv;

            // Takes the same prefix as the IV but up to 32 bytes, so key and IV share their first
            // 16 bytes. For example, a 20-byte secret fills key bytes 0 to 19 and leaves bytes 20
            // to 31 zero.
            Array.Copy(rawSecretKey, rawKey, rawSecretKey.Length < rawKey.Length ? rawSecretKey.Length : rawKey.Length);

            key = rawKey;
        }

        public string Encrypt(string plainText)
        {
            validationProvider.NotEmpty(plainText);

            byte[] textBytes = Encoding.UTF8.GetBytes(plainText);
            string result = EncryptFromBytes(textBytes);
            return result;
        }
        public string Decrypt(string cipherText)
        {
            validationProvider.NotEmpty(cipherText);
            
            // Text that is not valid Base64 throws a FormatException here, before any decryption
            // runs.
            byte[] cipherBytes = Convert.FromBase64String(cipherText);
            string result = DecryptFromBytes(cipherBytes);
            return result;
        }
        public string EncryptFromBytes(byte[] textBytes)
        {
            validationProvider.NotNull(textBytes);

            byte[] encrypted = null;

            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Mode = CipherMode.CBC;
                rijAlg.Padding = PaddingMode.PKCS7;
                // A 32-byte key selects 256-bit keys, and the 16-byte IV matches Rijndael's
                // default 128-bit block size.
                rijAlg.Key = key;
                rijAlg.IV = iv;

                using (ICryptoTransform encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV))
                {
                    // Encrypts the whole input in one call and adds PKCS7 padding. The output
                    // length is the input rounded up to the next multiple of 16, so 5 bytes become
                    // 16 and 16 bytes become 32.
                    encrypted = encryptor.TransformFinalBlock(textBytes, 0, textBytes.Length);
                }
            }

            return Convert.ToBase64String(encrypted);
        }
        public string DecryptFromBytes(byte[] cipherBytes)
        {
            validationProvider.NotNull(cipherBytes);
            
            string plainText = null;

            using (RijndaelManaged rijAlg = new RijndaelManaged())
            {
                rijAlg.Mode = CipherMode.CBC;
                rijAlg.Padding = PaddingMode.PKCS7;
                rijAlg.Key = key;
                rijAlg.IV = iv;

                ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                using (MemoryStream msDecrypt = new MemoryStream(cipherBytes))
                {
                    // Padding is checked as the stream is read, so a wrong key or damaged
                    // ciphertext normally throws inside ReadToEnd.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // StreamReader decodes UTF-8 by default, which matches the encoding
                            // Encrypt uses.
                            plainText = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }

            return plainText;
        }
    }
}
