namespace TaldaVia.Manager.Client
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using TaldaVia.Manager.Client.ClientOperationService;
    using TaldaVia.Manager.Utils;

    /// <summary>
    /// The reader app on one connected phone.
    /// </summary>
    public class ApplicationInstance
    {
        private readonly ClientOperationServiceClient client;

        private ApplicationInstance(ClientOperationServiceClient client)
        {
            this.client = client;
        }

        /// <summary>
        /// The connected phones, read afresh on each call.
        /// </summary>
        public static List<ApplicationInstance> All
        {
            get
            {
                return ClientOperationServiceClient.Connect().Select(o => new ApplicationInstance(o)).ToList();
            }
        }

        public ApplicationInformation ApplicationInformation
        {
            get
            {
                return client.GetApplicationInformation();
            }
        }

        public IsolatedStorageInformation IsolatedStorageInformation
        {
            get
            {
                return client.GetIsolatedStorageInformation();
            }
        }

        /// <summary>
        /// Sends the files of the books whose Guids are given, then the list of all the books.
        /// </summary>
        public void UploadBook(List<BookInformation> books, Guid[] guids, object userState)
        {
            foreach (var guid in guids)
            {
                foreach (var file in Directory.GetFiles(Globals.GetBookFolder(guid)))
                {
                    client.UploadFile(guid, Path.GetFileName(file), File.ReadAllBytes(file));
                }
            }
            client.UpdateBooks(books);
        }
    }
}
