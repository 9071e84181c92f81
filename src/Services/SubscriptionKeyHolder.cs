using System.Threading;

namespace LormeDor.Services;

/// <summary>
/// Lock-free holder of the current plain subscription key. Reads and writes are atomic.
/// </summary>
public sealed class SubscriptionKeyHolder
{
    private string _key = string.Empty;

    /// <summary>Current subscription key, trimmed; empty string if unset.</summary>
    public string Key => Volatile.Read(ref _key);

    /// <summary>Overwrites the stored key. Non-blocking.</summary>
    public void Set(string? key)
    {
        // Null and whitespace-only input both become the empty string, so Key is never null.
        Volatile.Write(ref _key, key?.Trim() ?? string.Empty);
    }
}
