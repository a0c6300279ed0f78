// Stand-in for the packager that makes setup.exe's EvvoTorPayload (the real one is outside code).
// Usage: Packager <folder> <output>. Zips the folder and writes the NHP2 layout that
// InstallerEngine.Install reads: "NHP2", a new random 16-byte IV, an HMAC-SHA256 under MacKey over
// bytes 0-19 and then the ciphertext, then the zip encrypted with AES-256-CBC/PKCS7 under
// EncryptionKey. Both keys are InstallerEngine's.
using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Packager
{
    internal static class Program
    {
        private static readonly byte[] EncryptionKey = new byte[32];
        private static readonly byte[] MacKey = new byte[32];

        private static void Main(string[] args)
        {
            byte[] zip;
            using (MemoryStream ms = new MemoryStream())
            {
                using (ZipArchive archive = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    string root = Path.GetFullPath(args[0]).TrimEnd('/', '\\');
                    foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories))
                        archive.CreateEntryFromFile(file, file.Substring(root.Length + 1).Replace('\\', '/'));
                }
                zip = ms.ToArray();
            }

            byte[] header = new byte[20];
            header[0] = 0x4E; header[1] = 0x48; header[2] = 0x50; header[3] = 0x32;
            byte[] cipher;
            using (Aes aes = Aes.Create())
            {
                aes.Key = EncryptionKey;
                aes.GenerateIV();
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                Buffer.BlockCopy(aes.IV, 0, header, 4, 16);
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                    cipher = encryptor.TransformFinalBlock(zip, 0, zip.Length);
            }

            byte[] mac;
            using (HMACSHA256 hmac = new HMACSHA256(MacKey))
            {
                hmac.TransformBlock(header, 0, 20, null, 0);
                hmac.TransformFinalBlock(cipher, 0, cipher.Length);
                mac = hmac.Hash;
            }

            using (FileStream output = File.Create(args[1]))
            {
                output.Write(header, 0, header.Length);
                output.Write(mac, 0, mac.Length);
                output.Write(cipher, 0, cipher.Length);
            }
        }
    }
}
