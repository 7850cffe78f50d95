/*
 * Tests saving and loading the library, text parsing, updates, deletes and name edits, each on a
 * fresh temp library. Each test resets the static Globals.LibraryFolder, so parallel runs are
 * turned off to keep tests from swapping each other's folder.
 */
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace TaldaVia.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Text;
    using TaldaVia.Manager;
    using TaldaVia.Manager.Client.ClientOperationService;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;
    using TaldaVia.Service;
    using Xunit;

    /// <summary>
    /// Points the library (and so the phones' folder) at a fresh temp folder for each test.
    /// </summary>
    public abstract class LibraryTest : IDisposable
    {
        /// <summary>
        /// Runs before each test, since xUnit makes a new instance per test.
        /// </summary>
        protected LibraryTest()
        {
            Globals.LibraryFolder = Path.Combine(Path.GetTempPath(), "library-" + Guid.NewGuid());
            // Null lets the phones' folder fall back to Devices inside this new library.
            ClientOperationServiceClient.DevicesFolder = null;
            Directory.CreateDirectory(Globals.LibraryFolder);
        }

        public void Dispose()
        {
            // Recursive, so the books, content files and books.xml written by the test are removed
            // too.
            Directory.Delete(Globals.LibraryFolder, true);
        }

        protected string WriteFile(string name, string text, Encoding encoding)
        {
            // Files are written inside the temp library so that Dispose removes them.
            var path = Path.Combine(Globals.LibraryFolder, name);
            File.WriteAllText(path, text, encoding);
            return path;
        }
    }

    public class LibraryTests : LibraryTest
    {
        [Fact]
        public void LoadGivesTheBooksSavedByAnotherViewModel()
        {
            var first = new ViewModel();
            first.AddBook(new Book() { Guid = Guid.NewGuid(), Name = "甲", OriginalHash = "1" });
            first.AddBook(new Book() { Guid = Guid.NewGuid(), Name = "乙", OriginalHash = "2" });

            // A second ViewModel reads books.xml from disk, so this checks what Save wrote, and in
            // what order.
            var loaded = new ViewModel().Books;

            Assert.Equal(first.Books.Select(o => o.Guid), loaded.Select(o => o.Guid));
            Assert.Equal(new[] { "甲", "乙" }, loaded.Select(o => o.Name));
        }

        [Fact]
        public void AddedTextBookHasNameHashAndContentWhateverItsEncoding()
        {
            var viewModel = new ViewModel();
            var utf16 = WriteFile("第一本.txt", "第一行\r\n第二行", Encoding.Unicode);
            // An upper-case extension and no BOM still take the plain-text path and decode as
            // UTF-8.
            var utf8 = WriteFile("第二本.TXT", "无BOM的文本", new UTF8Encoding(false));

            var book = BookParser.Parse(utf16, Guid.NewGuid());
            viewModel.AddBook(book);
            var second = BookParser.Parse(utf8, Guid.NewGuid());

            Assert.Equal("第一本", book.Name);
            Assert.Equal(HashHelper.HashFile(utf16), book.OriginalHash);
            Assert.Equal("第一行\r\n第二行", File.ReadAllText(Path.Combine(Globals.GetBookFolder(book.Guid), "content.txt")));
            Assert.Equal("无BOM的文本", File.ReadAllText(Path.Combine(Globals.GetBookFolder(second.Guid), "content.txt")));
            // Only the first book was added, so books.xml holds one entry; parsing alone saves
            // nothing to it.
            Assert.Single(new ViewModel().Books);
        }

        [Fact]
        public void UpdateKeepsTheBookAndItsGuidWithTheNewHash()
        {
            var viewModel = new ViewModel();
            var path = WriteFile("书.txt", "旧", Encoding.UTF8);
            var existing = BookParser.Parse(path, Guid.NewGuid());
            viewModel.AddBook(existing);
            // The new contents change the file's hash.
            File.WriteAllText(path, "新");

            // Parsing under the existing Guid rewrites that book's content.txt in place.
            viewModel.UpdateBook(BookParser.Parse(path, existing.Guid), existing);

            Assert.Same(existing, viewModel.Books.Single());
            Assert.Equal(HashHelper.HashFile(path), existing.OriginalHash);
            // A fresh load confirms that the new hash and the unchanged Guid reached books.xml.
            var saved = new ViewModel().Books.Single();
            Assert.Equal(existing.Guid, saved.Guid);
            Assert.Equal(existing.OriginalHash, saved.OriginalHash);
        }

        [Fact]
        public void DeleteRemovesTheBookFromTheLibraryAndBooksXml()
        {
            var viewModel = new ViewModel();
            var kept = new Book() { Guid = Guid.NewGuid(), Name = "留" };
            var deleted = new Book() { Guid = Guid.NewGuid(), Name = "删" };
            viewModel.AddBook(kept);
            viewModel.AddBook(deleted);

            viewModel.DeleteBook(deleted);

            Assert.Equal(new[] { kept }, viewModel.Books);
            // Reloading shows that books.xml was rewritten without the deleted book.
            Assert.Equal(kept.Guid, new ViewModel().Books.Single().Guid);
        }

        [Fact]
        public void EditedNameIsShownAndSaved()
        {
            var viewModel = new ViewModel();
            var book = new Book() { Guid = Guid.NewGuid(), Name = "旧名" };
            viewModel.AddBook(book);
            string changed = null;
            // Records which property the setter reports.
            book.PropertyChanged += (s, e) => changed = e.PropertyName;

            book.Name = "新名";
            // Setting Name doesn't save by itself; Save is called, as the editor does.
            viewModel.Save();

            Assert.Equal("Name", changed);
            Assert.Equal("新名", new ViewModel().Books.Single().Name);
        }
    }
}
