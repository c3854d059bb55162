using LorvivioStreams.Core.Models;

namespace LorvivioStreams.Core.Database;

public interface IRelayRepository
{
    /// <summary>Stores the config and returns its new id.</summary>
    Task<long> CreateRelayConfigAsync(RelayConfig relay);
    Task<IReadOnlyList<RelayConfig>> GetEnabledRelayConfigsAsync(string streamId);
}
