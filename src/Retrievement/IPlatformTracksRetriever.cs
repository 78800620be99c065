/*
 * Returns a page of track sums for a publisher, limited to the given customer ids, with page and
 * page size passed as plain ints.
 */
using Core.Contracts;

namespace PublisherBackend.CustomerManagement.Retrievement;

public interface IPlatformTracksRetriever
{
    Task<IPageableReadOnlyCollection<TrackSumItem>> GetTrackSums(Guid publisherId, int page, int pageCount, IEnumerable<string> customerIds);
}
