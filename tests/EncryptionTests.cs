/*
 * Calls the receiver's callbacks the way the native core would, through delegates bound by name to
 * a DORMELIOReciever. NeedEncryption must follow the stored IsEncrypt setting. A block encrypted
 * with the exported public key must decrypt to the original bytes, while a block with broken
 * padding must report failure.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using IxdeNor.Setting;
using Xunit;

namespace IxdeNor.Tests
{
    /// <summary>The callbacks that the native core calls: NeedEncryption, GetPublicKey and Decrypt.</summary>
    [Collection(nameof(SettingsFiles))]
    public class EncryptionTests : IDisposable
    {
        readonly DORMELIOReciever _reciever = new DORMELIOReciever();

        /// <summary>
        /// CreateDelegate binds the named instance method of _reciever to the delegate type T.
        /// </summary>
        T Callback<T>(string method) where T : class => Delegate.CreateDelegate(typeof(T), _reciever, method) as T;

        public void Dispose() => SettingsFiles.Clear();

        /// <summary>
        /// BigInteger reads bytes as little-endian two's complement, so the bytes are reversed and
        /// a zero byte is appended to keep the value non-negative: {0x80} becomes {0x80, 0x00},
        /// which is 128 rather than -128.
        /// </summary>
        static BigInteger Unsigned(byte[] bigEndian) => new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());

        [Fact]
        public void NeedEncryptionFollowsIsEncrypt()
        {
            var needEncryption = Callback<DORMELIOReciever.NeedEncryption>("_NeedEncryption");
            AppScope.ReadAppSetting();
            Assert.True(needEncryption());

            SettingsFiles.Write(new AppSettingEntity { IsEncrypt = false });
            AppScope.ReadAppSetting();
            Assert.False(needEncryption());
        }

        [Fact]
        public void ABlockEncryptedUnderTheExportedKeyComesBackThroughDecrypt()
        {
            var getPublicKey = Callback<DORMELIOReciever.GetPublicKey>("_GetPublicKey");
            var decrypt = Callback<DORMELIOReciever.Decrypt>("_Decrypt");
            IntPtr keyBuffer = Marshal.AllocHGlobal(1024), block = Marshal.AllocHGlobal(128), plain = Marshal.AllocHGlobal(128);
            try
            {
                // The first call, with no buffer, only asks for the key's length. The second call
                // must report the same length after filling the 1024-byte buffer.
                int length = getPublicKey(IntPtr.Zero, 0);
                Assert.Equal(length, getPublicKey(keyBuffer, 1024));
                byte[] key = new byte[length];
                Marshal.Copy(keyBuffer, key, 0, length);

                var rsa = new RSACryptoServiceProvider();
                rsa.ImportCspBlob(key);
                byte[] secret = { 1, 2, 3, 4, 5, 6, 7, 8, 9 };
                // Passing false selects PKCS#1 v1.5 padding. The block and plain buffers are 128
                // bytes, so this relies on ENCRYPT_DATA_SIZE not exceeding that.
                byte[] encrypted = rsa.Encrypt(secret, false);
                Assert.Equal(EncryptUtility.ENCRYPT_DATA_SIZE, encrypted.Length);
                Marshal.Copy(encrypted, 0, block, encrypted.Length);

                decrypt(block, plain, out int size);
                Assert.Equal(secret.Length, size);
                byte[] decrypted = new byte[size];
                Marshal.Copy(plain, decrypted, 0, size);
                Assert.Equal(secret, decrypted);

                // Not every block fails (Mono's PKCS#1 check is loose): a padded block with no
                // zero before its message does, whatever the key.
                RSAParameters pub = rsa.ExportParameters(false);
                // The block is 00 02 followed by 0xFF up to the end: a type-2 padding header with
                // no zero byte to close the padding.
                byte[] noSeparator = new byte[128];
                noSeparator[1] = 2;
                for (int i = 2; i < noSeparator.Length; i++) noSeparator[i] = 0xFF;
                // ModPow applies the public key with no padding step. ToByteArray is
                // little-endian, so the bytes are reversed and the leading zeros, the sign byte
                // among them, are dropped.
                byte[] bad = BigInteger.ModPow(Unsigned(noSeparator), Unsigned(pub.Exponent), Unsigned(pub.Modulus)).ToByteArray().Reverse().SkipWhile(b => b == 0).ToArray();
                // Zeros are put back in front to refill the full 128-byte block.
                Marshal.Copy(new byte[128 - bad.Length].Concat(bad).ToArray(), 0, block, 128);
                decrypt(block, plain, out size);
                // A block that fails to decrypt is reported as a size of -1.
                Assert.Equal(-1, size);
            }
            finally
            {
                Marshal.FreeHGlobal(keyBuffer);
                Marshal.FreeHGlobal(block);
                Marshal.FreeHGlobal(plain);
            }
        }
    }
}
