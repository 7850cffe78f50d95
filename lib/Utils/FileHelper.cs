/*
 * Strips every character that Path.GetInvalidFileNameChars reports, so "a/b" becomes "ab".
 */
namespace TaldaVia.Manager.Utils
{
    using System.IO;
    using System.Linq;

    public static class FileHelper
    {
        public static string FilterInvalidCharFromFileName(string name)
        {
            return new string(name.Where(o => !Path.GetInvalidFileNameChars().Contains(o)).ToArray());
        }
    }
}
