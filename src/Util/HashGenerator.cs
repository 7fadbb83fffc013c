/*
 * Computes the MD5 digest of a file's contents, returned either as raw bytes or as Base64 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;


namespace Obtalia.Map2Plan.FileUploader.Util
{
    public class HashGenerator
    {
        public static byte[] GetHashMD5(string filePath)
        {
            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(filePath))
                {
                    return md5.ComputeHash(stream);
                }
            }
        }

        /// <summary>
        /// Sixteen digest bytes encode to a 24-character Base64 string.
        /// </summary>
        public static string GetHashBase64(string filePath)
        {
            return Convert.ToBase64String(GetHashMD5(filePath));
        }
    }
}
