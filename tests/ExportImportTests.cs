/*
 * Checks that FileWriter appends a package a reader can locate from the stream's end. Also checks
 * that DataUpgrader imports every book of an old library under new Guids, copying its files but
 * not its manifest.
 */
namespace TaldaVia.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using SporeDisc;
    using TaldaVia.Manager.Upgrade;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;
    using Xunit;

    public class ExportImportTests : LibraryTest
    {
        [Fact]
        public void ExportAppendsAPackageThatIsReadFromTheEnd()
        {
            var picture = new byte[] { 0xFF, 0xD8, 1, 2, 0xFF, 0xD9 };
            var files = new[] { WriteFile("content.txt", "正文", Encoding.UTF8), WriteFile("manifest.xml", "<Book />", Encoding.UTF8) };
            var stream = new MemoryStream();
            stream.Write(picture, 0, picture.Length);
            // Position goes back to 0 to show that Write seeks to the end itself rather than
            // writing from the current position.
            stream.Position = 0;

            new FileWriter(stream).Write(files);

            var reader = new BinaryReader(stream);
            Assert.Equal(picture, stream.ToArray().Take(picture.Length));
            // The last eight bytes hold where the package starts: 6 here, the picture's length.
            stream.Seek(-8, SeekOrigin.End);
            stream.Position = reader.ReadInt64();
            Assert.Equal(files.Length, reader.ReadInt32());
            foreach (var file in files)
            {
                // ReadString reads the length-prefixed string that BinaryWriter wrote for the
                // name.
                Assert.Equal(Path.GetFileName(file), reader.ReadString());
                Assert.Equal(File.ReadAllBytes(file), reader.ReadBytes((int)reader.ReadInt64()));
            }
        }

        [Fact]
        public void ImportAttachesEachBookOfTheOldLibraryUnderANewGuid()
        {
            var old = Path.Combine(Globals.LibraryFolder, "old");
            var originals = new[] { "甲", "乙" }.Select(o => new Book() { Guid = Guid.NewGuid(), Name = o }).ToList();
            foreach (var book in originals)
            {
                var folder = Directory.CreateDirectory(Path.Combine(old, book.Name)).FullName;
                Globals.SaveXml(book, Path.Combine(folder, "manifest.xml"));
                File.WriteAllText(Path.Combine(folder, "content.txt"), book.Name);
            }
            // A folder without manifest.xml, which the import must skip, so the reported total is
            // 2.
            File.WriteAllText(Directory.CreateDirectory(Path.Combine(old, "其他")).FullName + "/x.txt", "x");
            var reports = new List<string>();
            var attached = new List<Book>();

            new DataUpgrader()
            {
                ProgressReporter = (index, total, current) => reports.Add(index + "/" + total),
                ItemAttacher = attached.Add
            }.Import(old);

            Assert.Equal(new[] { "1/2", "2/2" }, reports);
            // Directory order isn't guaranteed, so the names are compared after sorting.
            Assert.Equal(originals.Select(o => o.Name).OrderBy(o => o), attached.Select(o => o.Name).OrderBy(o => o));
            foreach (var book in attached)
            {
                Assert.DoesNotContain(book.Guid, originals.Select(o => o.Guid));
                var folder = Globals.GetBookFolder(book.Guid);
                Assert.Equal(book.Name, File.ReadAllText(Path.Combine(folder, "content.txt")));
                // The manifest isn't copied; the book reaches the caller through ItemAttacher
                // instead.
                Assert.False(File.Exists(Path.Combine(folder, "manifest.xml")));
            }
        }
    }
}
