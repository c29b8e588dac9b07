using System.Security.Cryptography;

namespace MIREREN
{
    public class Encryption
    {
        public static void stdDES(byte[] output, byte[] input, byte[] key)
        {
            DES provider = DES.Create();
            provider.Mode = CipherMode.ECB;
            provider.Padding = PaddingMode.None;
            provider.Key = key;
            provider.CreateEncryptor().TransformBlock(input, 0, 8, output, 0);
        }
    }
}
