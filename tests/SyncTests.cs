/*
 * Tests phone syncing in the library, where each subfolder of
 * ClientOperationServiceClient.DevicesFolder appears as one entry in ApplicationInstance.All,
 * named after the folder. UploadBook copies a book's content folder to the phone only for the
 * Guids passed as the second argument. The book list recorded in IsolatedStorageInformation must
 * keep Guid and hash, the hash being taken from OriginalHash through ToContract.
 */
namespace TaldaVia.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using TaldaVia.Manager.Client;
    using TaldaVia.Manager.Client.ClientOperationService;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;
    using Xunit;

    public class SyncTests : LibraryTest
    {
        [Fact]
        public void EachPhoneFolderIsOneConnectedPhone()
        {
            // Requires a library with no device folders; a leftover folder would add an instance
            // and break Single.
            Assert.Empty(ApplicationInstance.All);
            Directory.CreateDirectory(Path.Combine(ClientOperationServiceClient.DevicesFolder, "我的手机"));

            Assert.Equal("我的手机", ApplicationInstance.All.Single().ApplicationInformation.DeviceName);
        }

        [Fact]
        public void UploadSendsTheFilesOfTheGivenGuidsAndListsAllBooks()
        {
            var phone = Directory.CreateDirectory(Path.Combine(ClientOperationServiceClient.DevicesFolder, "手机")).FullName;
            var books = new[] { "甲", "乙" }.Select(o => new Book() { Guid = Guid.NewGuid(), Name = o, OriginalHash = o + "#" }).ToList();
            foreach (var book in books)
            {
                // UploadBook reads each book's content from the folder given by
                // Globals.GetBookFolder.
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Globals.GetBookFolder(book.Guid)).FullName, "content.txt"), book.Name);
            }
            var application = ApplicationInstance.All.Single();

            application.UploadBook(books.Select(o => o.ToContract()).ToList(), new[] { books[0].Guid }, null);
            // This call lists only 甲 and sends nothing, yet the asserts below still expect both
            // books held.
            application.UploadBook(books.Take(1).Select(o => o.ToContract()).ToList(), new Guid[0], null);

            Assert.Equal("甲", File.ReadAllText(Path.Combine(phone, books[0].Guid.ToString(), "content.txt")));
            Assert.False(Directory.Exists(Path.Combine(phone, books[1].Guid.ToString())));
            // Ordering on Name == "乙" sorts false (甲) before true (乙), matching the order of books
            // for pairwise comparison.
            var held = application.IsolatedStorageInformation.Books.OrderBy(o => o.Name == "乙");
            Assert.Equal(books.Select(o => o.Guid), held.Select(o => o.Guid));
            Assert.Equal(books.Select(o => o.OriginalHash), held.Select(o => o.Hash));
        }

        [Fact]
        public void DraggedBooksCarryTheirGuidNameAndHash()
        {
            var book = new Book() { Guid = Guid.NewGuid(), Name = "书", OriginalHash = "ABC" };

            var contract = book.ToContract();

            Assert.Equal(new object[] { book.Guid, "书", "ABC" }, new object[] { contract.Guid, contract.Name, contract.Hash });
        }
    }
}
