/*
 * Manages an RSA key pair stored in a named CSP key container. CreateKeys opens or creates the
 * container and publishes its public half in PublicKey. Decrypt uses the same container's private
 * key, so it matches what was published. DeleteKeys removes a container's keys.
 */
namespace IxdeNor
{
    using System.Security.Cryptography;

    internal class EncryptUtility
    {
        private static string CONTAINER_NAME = "0266693577d1e8a51624aa53c6fc33ba";
        public const int ENCRYPT_DATA_SIZE = 0x80;
        /// <summary>
        /// 117 bytes is 128 minus the 11 bytes of PKCS#1 v1.5 padding, which is the largest
        /// plaintext one 1024-bit block can carry.
        /// </summary>
        public const int MAX_DATA_SIZE = 0x75;
        private const int PUBLIC_KEY_SIZE = 0x400;
        public static byte[] PublicKey;
        private static RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(PUBLIC_KEY_SIZE);

        public EncryptUtility()
        {
            CreateKeys();
        }

        public static void CreateKeys()
        {
            CspParameters parameters = new CspParameters();
            parameters.KeyContainerName = CONTAINER_NAME;
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider(parameters);
            // Passing false exports only the public parameters, so PublicKey carries no private
            // key.
            PublicKey = provider.ExportCspBlob(false);
        }

        public static byte[] Decrypt(byte[] data)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = CONTAINER_NAME;
            using (RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParams))
            {
                // Passing false selects PKCS#1 v1.5 padding rather than OAEP, so data must be
                // encrypted with the same padding.
                return provider.Decrypt(data, false);
            }
        }

        public static void DeleteKeys(string containerName)
        {
            CspParameters cspParams = new CspParameters();
            cspParams.KeyContainerName = containerName;
            RSACryptoServiceProvider provider = new RSACryptoServiceProvider(cspParams);
            // With persistence off, Clear deletes the key from the container instead of only
            // releasing it.
            provider.PersistKeyInCsp = false;
            provider.Clear();
        }
    }
}
