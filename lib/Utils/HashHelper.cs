/*
 * Hashes a file's bytes with MD5 and returns the digest as 32 uppercase hex characters with no
 * dashes, the form stored in OriginalHash.
 */
namespace TaldaVia.Manager.Utils
{
    using System;
    using System.IO;
    using System.Security.Cryptography;

    public static class HashHelper
    {
        public static string HashFile(string path)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(path))
            {
                return BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
            }
        }
    }
}
