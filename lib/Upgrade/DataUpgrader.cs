/*
 * Copies each book of an older library into the current one under a fresh Guid. Progress is
 * reported before each book, and the Book goes to ItemAttacher once its files are copied. Both
 * delegates must be set before Import runs.
 */
namespace TaldaVia.Manager.Upgrade
{
    using System;
    using System.IO;
    using System.Linq;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;

    /// <summary>
    /// Imports an earlier version's library: one subfolder per book, holding its files and a
    /// manifest.xml with the Book.
    /// </summary>
    public class DataUpgrader
    {
        public Action<int, int, object> ProgressReporter { get; set; }

        public Action<Book> ItemAttacher { get; set; }

        public void Import(string folder)
        {
            // Subfolders without a manifest.xml are skipped and don't count toward the reported
            // total.
            var manifests = Directory.GetDirectories(folder)
                .Select(o => Path.Combine(o, "manifest.xml"))
                .Where(File.Exists).ToList();
            for (int i = 0; i < manifests.Count; i++)
            {
                var book = Globals.LoadXml<Book>(manifests[i]);
                ProgressReporter(i + 1, manifests.Count, book);
                // A new Guid keeps imported folders from clashing with books already in the
                // library.
                book.Guid = Guid.NewGuid();
                var destination = Globals.GetBookFolder(book.Guid);
                Directory.CreateDirectory(destination);
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(manifests[i])).Where(o => o != manifests[i]))
                {
                    File.Copy(file, Path.Combine(destination, Path.GetFileName(file)));
                }
                ItemAttacher(book);
            }
        }
    }
}
