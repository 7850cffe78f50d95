/*
 * Holds the library location and the XML load and save used for books.xml and manifests. Each book
 * lives in a folder named by its Guid.
 */
namespace TaldaVia.Manager.Utils
{
    using System;
    using System.IO;
    using System.Xml.Serialization;

    public static class Globals
    {
        /// <summary>
        /// Writable, so tests can point it at a temp folder.
        /// </summary>
        public static string LibraryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "书中圣");

        public static string GetBookFolder(Guid guid)
        {
            return Path.Combine(LibraryFolder, guid.ToString());
        }

        public static void SaveXml(object value, string path)
        {
            using (var stream = File.Create(path))
            {
                // Serializes by runtime type, so a saved collection loads back as the same type.
                new XmlSerializer(value.GetType()).Serialize(stream, value);
            }
        }

        public static T LoadXml<T>(string path)
        {
            using (var stream = File.OpenRead(path))
            {
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
            }
        }
    }
}
