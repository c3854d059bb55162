/*
 * Storage of stream configs and their messages, used by the stream manager and tests;
 * SqliteRepository implements it together with IRelayRepository, and DeleteExpiredMessagesAsync
 * returns the number of rows removed.
 */
using LorvivioStreams.Core.Models;

namespace LorvivioStreams.Core.Database;

public interface IStreamRepository
{
    Task CreateStreamAsync(StreamConfig stream);
    Task<IReadOnlyList<StreamConfig>> GetAllActiveStreamsAsync();
    Task<StreamConfig?> GetStreamAsync(string streamId);
    Task SetStreamEnabledAsync(string streamId, bool enabled);
    Task<int> DeleteExpiredMessagesAsync(string streamId, long cutoffMs);
    Task<StreamStats?> GetStreamStatsAsync(string streamId);

    /// <summary>Saves the messages in one transaction and sets their ids.</summary>
    Task SaveMessagesAsync(IReadOnlyList<IncomingMessage> messages);

    Task MarkMessageProcessedAsync(long messageId);
}
