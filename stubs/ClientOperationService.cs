// Stand-in for the service that reaches the reader app on a phone, which these machines lack.
// Each subfolder of DevicesFolder is one connected phone, named by its folder; books.xml there
// lists the books the phone holds, and their files stand in a subfolder per Guid.
namespace TaldaVia.Manager.Client.ClientOperationService
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using TaldaVia.Manager.Utils;

    public class BookInformation
    {
        public Guid Guid { get; set; }

        public string Name { get; set; }

        public string Hash { get; set; }
    }

    public class ApplicationInformation
    {
        public string DeviceName { get; set; }
    }

    public class IsolatedStorageInformation
    {
        public List<BookInformation> Books { get; set; }
    }

    public class ClientOperationServiceClient
    {
        private static string devicesFolder;

        private readonly string folder;

        private ClientOperationServiceClient(string folder)
        {
            this.folder = folder;
        }

        /// <summary>
        /// Defaults to Devices in the library folder.
        /// </summary>
        public static string DevicesFolder
        {
            get
            {
                return devicesFolder ?? Path.Combine(Globals.LibraryFolder, "Devices");
            }
            set
            {
                devicesFolder = value;
            }
        }

        private string BooksXml
        {
            get
            {
                return Path.Combine(folder, "books.xml");
            }
        }

        public static IEnumerable<ClientOperationServiceClient> Connect()
        {
            return Directory.Exists(DevicesFolder)
                ? Directory.GetDirectories(DevicesFolder).Select(o => new ClientOperationServiceClient(o))
                : Enumerable.Empty<ClientOperationServiceClient>();
        }

        public ApplicationInformation GetApplicationInformation()
        {
            return new ApplicationInformation() { DeviceName = Path.GetFileName(folder) };
        }

        public IsolatedStorageInformation GetIsolatedStorageInformation()
        {
            return new IsolatedStorageInformation()
            {
                Books = File.Exists(BooksXml) ? Globals.LoadXml<List<BookInformation>>(BooksXml) : new List<BookInformation>()
            };
        }

        public void UploadFile(Guid guid, string name, byte[] bytes)
        {
            var bookFolder = Path.Combine(folder, guid.ToString());
            Directory.CreateDirectory(bookFolder);
            File.WriteAllBytes(Path.Combine(bookFolder, name), bytes);
        }

        /// <summary>
        /// Adds the books to those the phone holds; an entry of the same Guid is replaced.
        /// </summary>
        public void UpdateBooks(List<BookInformation> books)
        {
            var held = GetIsolatedStorageInformation().Books;
            held.RemoveAll(o => books.Any(b => b.Guid == o.Guid));
            held.AddRange(books);
            Globals.SaveXml(held, BooksXml);
        }
    }
}
