/*
 * Encrypts one 8-byte block with plain DES (ECB mode, no padding) into the caller's output array.
 * The input needs at least eight bytes and the key exactly eight, or the provider throws.
 */
using System.Security.Cryptography;

namespace MIREREN
{
    public class Encryption
    {
        public static void stdDES(byte[] output, byte[] input, byte[] key)
        {
            using (DES provider = DES.Create())
            {
                provider.Mode = CipherMode.ECB;
                provider.Padding = PaddingMode.None;
                provider.Key = key;
                using (ICryptoTransform encryptor = provider.CreateEncryptor())
                {
                    encryptor.TransformBlock(input, 0, 8, output, 0);
                }
            }
        }
    }
}
