using Zaldevik.Classes;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Zaldevik
{
    public class Cipher
    {
        public static class StringCipher
        {
            // This constant determines the number of iterations for the password bytes generation function.
            private const int DerivationIterations = 1000;
            private const int Keysize = 256;

            /// <summary>
            /// Encrypts a string
            /// </summary>
            /// <param name="plainText">Text to be encrypted</param>
            /// <param name="passPhrase">Password</param>
            public static string Encrypt(string plainText, string passPhrase)
            {
                try
                {
                    // Salt and IV is randommly generated each time, but is preprended to encrypted cipher text
                    // so that the same Salt and IV values can be used when decrypting.  
                    var saltStringBytes = Generate256BitsOfRandomEntropy();
                    var ivStringBytes = Generate256BitsOfRandomEntropy();
                    var plainTextBytes = Encoding.UTF8.GetBytes(plainText);
                    using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                    {
                        var keyBytes = password.GetBytes(Keysize / 8);
                        using (var symmetricKey = new RijndaelManaged())
                        {
                            symmetricKey.BlockSize = 256;
                            symmetricKey.Mode = CipherMode.CBC;
                            symmetricKey.Padding = PaddingMode.PKCS7;
                            using (var encryptor = symmetricKey.CreateEncryptor(keyBytes, ivStringBytes))
                            {
                                using (var memoryStream = new MemoryStream())
                                {
                                    using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                                    {
                                        cryptoStream.Write(plainTextBytes, 0, plainTextBytes.Length);
                                        cryptoStream.FlushFinalBlock();
                                        // Create the final bytes as a concatenation of the random salt bytes, the random iv bytes and the cipher bytes.
                                        var cipherTextBytes = saltStringBytes.Concat(ivStringBytes).ToArray().Concat(memoryStream.ToArray()).ToArray();
                                        memoryStream.Close();
                                        cryptoStream.Close();
                                        return Convert.ToBase64String(cipherTextBytes);
                                    }
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Write(Logger.TypeLogs.CIPHER, ex.ToString());
                    return null;
                }
            }

            /// <summary>
            /// Decrypts a string
            /// </summary>
            /// <param name="cipherText">Text to be decrypted</param>
            /// <param name="passPhrase">Password</param>
            public static string Decrypt(string cipherText, string passPhrase)
            {
                try
                {
                    // Get the complete stream of bytes that represent:
                    // [32 bytes of Salt] + [32 bytes of IV] + [n bytes of CipherText]
                    var cipherTextBytesWithSaltAndIv = Convert.FromBase64String(cipherText);
                    // Get the saltbytes by extracting the first 32 bytes from the supplied cipherText bytes.
                    var saltStringBytes = cipherTextBytesWithSaltAndIv.Take(Keysize / 8).ToArray();
                    // Get the IV bytes by extracting the next 32 bytes from the supplied cipherText bytes.
                    var ivStringBytes = cipherTextBytesWithSaltAndIv.Skip(Keysize / 8).Take(Keysize / 8).ToArray();
                    // Get the actual cipher text bytes by removing the first 64 bytes from the cipherText string.
                    var cipherTextBytes = cipherTextBytesWithSaltAndIv.Skip((Keysize / 8) * 2).Take(cipherTextBytesWithSaltAndIv.Length - ((Keysize / 8) * 2)).ToArray();

                    using (var password = new Rfc2898DeriveBytes(passPhrase, saltStringBytes, DerivationIterations))
                    {
                        var keyBytes = password.GetBytes(Keysize / 8);
                        using (var symmetricKey = new RijndaelManaged())
                        {
                            symmetricKey.BlockSize = 256;
                            symmetricKey.Mode = CipherMode.CBC;
                            symmetricKey.Padding = PaddingMode.PKCS7;
                            using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivStringBytes))
                            {
                                using (var memoryStream = new MemoryStream(cipherTextBytes))
                                {
                                    using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                                    {
                                        var plainTextBytes = new byte[cipherTextBytes.Length];
                                        var decryptedByteCount = cryptoStream.Read(plainTextBytes, 0, plainTextBytes.Length);
                                        memoryStream.Close();
                                        cryptoStream.Close();
                                        return Encoding.UTF8.GetString(plainTextBytes, 0, decryptedByteCount);
                                    }
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.Write(Logger.TypeLogs.CIPHER, ex.ToString());
                    return null;
                }
            }

            static private byte[] Generate256BitsOfRandomEntropy()
            {
                try
                {
                    var randomBytes = new byte[32]; // 32 Bytes will give us 256 bits.
                    using (var rngCsp = new RNGCryptoServiceProvider())
                    {
                        rngCsp.GetBytes(randomBytes);
                    }
                    return randomBytes;
                }
                catch (Exception ex)
                {
                    Logger.Write(Logger.TypeLogs.CIPHER, ex.ToString());
                    return null;
                }
            }
        }
    }
}
