using Shield.Core.Models;

namespace Shield.Core.Services;

/// <summary>
/// In-memory cache of the most recently fetched policy. The authoritative
/// copy lives on the API; this cache is what the enforcer reads from when
/// deciding whether to trip a lock or release it.
/// </summary>
public interface IPolicyStore
{
    /// <summary>
    /// Read by the enforcer when deciding to trip or release a lock.
    /// </summary>
    Policy Current { get; }
    /// <summary>
    /// Null until the first Set call.
    /// </summary>
    DateTimeOffset? LastUpdated { get; }

    /// <summary>
    /// Raised with the new policy so listeners need not poll Current.
    /// </summary>
    event EventHandler<Policy>? PolicyChanged;

    void Set(Policy policy);
    void Clear();
}
