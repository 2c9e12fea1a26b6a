/*
 * Hashes a file's contents with SHA-256 and returns the digest as uppercase hex, the same form
 * ReleaseInfo stores for recorded hashes.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SarSetup
{
    internal static class FileHash
    {
        /// <summary>計算檔案的 SHA-256，回傳大寫十六進位字串。</summary>
        public static string Sha256(string path)
        {
            // Sharing read, write and delete lets the hash be taken even while another process has
            // the file open.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete))
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(stream);
                var builder = new StringBuilder(hash.Length * 2);
                foreach (var b in hash)
                {
                    // X2 gives two uppercase digits per byte, so the 32-byte digest becomes a
                    // 64-character string.
                    builder.Append(b.ToString("X2"));
                }
                return builder.ToString();
            }
        }
    }
}
