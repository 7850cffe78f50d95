/*
 * Keeps the library's book list and writes the whole list to books.xml after every add, delete or
 * update. A new ViewModel loads that file if it exists and otherwise starts empty. Instance shares
 * one lazily made ViewModel.
 */
namespace TaldaVia.Manager
{
    using System.Collections.ObjectModel;
    using System.IO;
    using TaldaVia.Manager.Utils;
    using TaldaVia.Model;

    public class ViewModel
    {
        private static ViewModel instance;

        public ViewModel()
        {
            Books = File.Exists(BooksXml) ? Globals.LoadXml<ObservableCollection<Book>>(BooksXml) : new ObservableCollection<Book>();
        }

        public static ViewModel Instance
        {
            get
            {
                return instance ?? (instance = new ViewModel());
            }
        }

        public ObservableCollection<Book> Books { get; private set; }

        private static string BooksXml
        {
            get
            {
                return Path.Combine(Globals.LibraryFolder, "books.xml");
            }
        }

        public void AddBook(Book book)
        {
            Books.Add(book);
            Save();
        }

        public void DeleteBook(Book book)
        {
            Books.Remove(book);
            Save();
        }

        /// <summary>
        /// Copies a re-parsed book onto the one in the library. Called from a worker thread, so
        /// the collection itself is left alone.
        /// </summary>
        public void UpdateBook(Book parsed, Book existing)
        {
            // Only the name and hash are copied, so the existing object and its Guid stay in the
            // list.
            existing.Name = parsed.Name;
            existing.OriginalHash = parsed.OriginalHash;
            Save();
        }

        public void Save()
        {
            // Created first, since File.Create won't create missing folders.
            Directory.CreateDirectory(Globals.LibraryFolder);
            Globals.SaveXml(Books, BooksXml);
        }
    }
}
