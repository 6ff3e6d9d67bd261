// Stand-in for Windows DPAPI (ProtectedData, DataProtectionScope), whose served package only works on
// Windows. It encrypts for real with AES-GCM under a random key kept in a file on this machine
// (per scope: the common application data folder for LocalMachine, the user's local application data
// folder for CurrentUser), so data protected here cannot be read on another machine.
using System.IO;

namespace System.Security.Cryptography
{
    public enum DataProtectionScope
    {
        CurrentUser,
        LocalMachine
    }

    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public static class ProtectedData
    {
        private const int KeySize = 32;
        private const int NonceSize = 12;
        private const int TagSize = 16;

        public static byte[] Protect(byte[] userData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(userData);

            byte[] protectedData = new byte[NonceSize + TagSize + userData.Length];
            Span<byte> nonce = protectedData.AsSpan(0, NonceSize);
            RandomNumberGenerator.Fill(nonce);

            using AesGcm aes = new(GetKey(scope), TagSize);
            aes.Encrypt(nonce, userData, protectedData.AsSpan(NonceSize + TagSize), protectedData.AsSpan(NonceSize, TagSize), optionalEntropy);
            return protectedData;
        }

        public static byte[] Unprotect(byte[] encryptedData, byte[] optionalEntropy, DataProtectionScope scope)
        {
            ArgumentNullException.ThrowIfNull(encryptedData);

            if (encryptedData.Length < NonceSize + TagSize)
                throw new CryptographicException("The data is not protected data.");

            byte[] userData = new byte[encryptedData.Length - NonceSize - TagSize];

            using AesGcm aes = new(GetKey(scope), TagSize);
            aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
            return userData;
        }

        private static byte[] GetKey(DataProtectionScope scope)
        {
            Environment.SpecialFolder folder = scope == DataProtectionScope.LocalMachine
                ? Environment.SpecialFolder.CommonApplicationData
                : Environment.SpecialFolder.LocalApplicationData;

            string directory = Path.Combine(Environment.GetFolderPath(folder, Environment.SpecialFolderOption.Create), "ProtectedData");
            string path = Path.Combine(directory, "key.bin");

            lock (typeof(ProtectedData))
            {
                if (File.Exists(path))
                    return File.ReadAllBytes(path);

                Directory.CreateDirectory(directory);
                byte[] key = RandomNumberGenerator.GetBytes(KeySize);

                using (FileStream file = new(path, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
                    file.Write(key);

                return key;
            }
        }
    }
}
