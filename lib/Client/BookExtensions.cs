/*
 * Maps a library Book to the BookInformation sent to a phone, carrying OriginalHash over as Hash.
 */
namespace TaldaVia.Manager.Client
{
    using TaldaVia.Manager.Client.ClientOperationService;
    using TaldaVia.Model;

    public static class BookExtensions
    {
        public static BookInformation ToContract(this Book book)
        {
            return new BookInformation()
            {
                Guid = book.Guid,
                Name = book.Name,
                Hash = book.OriginalHash
            };
        }
    }
}
