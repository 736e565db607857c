using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text;

namespace BrasaVik.Core.Llm;

/// <summary>
/// Bounded in-memory LRU of refinement answers keyed by a hash of model, system prompt and user
/// message; entries expire after the TTL.
/// </summary>
public sealed class LlmResponseCache
{
    private readonly int _capacity;
    private readonly TimeSpan _ttl;
    /// <summary>
    /// The map points at list nodes, so a hit moves in O(1). The front is most recently used, and
    /// the back is evicted first.
    /// </summary>
    private readonly Dictionary<string, LinkedListNode<(string Key, string Value, DateTime Expires)>> _map = new();
    private readonly LinkedList<(string Key, string Value, DateTime Expires)> _lru = new();
    private readonly object _lock = new();

    public LlmResponseCache(int capacity = 200, TimeSpan? ttl = null)
    {
        _capacity = capacity;
        _ttl = ttl ?? TimeSpan.FromMinutes(30);
    }

    public bool TryGet(string modelId, string systemPrompt, string userMessage, [NotNullWhen(true)] out string? result)
    {
        var key = Key(modelId, systemPrompt, userMessage);
        lock (_lock)
        {
            result = null;
            if (!_map.TryGetValue(key, out var node)) return false;
            // The node is unlinked first and relinked only when still fresh. Expired entries are
            // otherwise dropped only by capacity eviction.
            _lru.Remove(node);
            if (node.Value.Expires <= DateTime.UtcNow) { _map.Remove(key); return false; }
            _lru.AddFirst(node);
            result = node.Value.Value;
            return true;
        }
    }

    public void Set(string modelId, string systemPrompt, string userMessage, string result)
    {
        var key = Key(modelId, systemPrompt, userMessage);
        lock (_lock)
        {
            // Replacing a key drops the old node so no key appears twice, and the entry gets a
            // fresh expiry.
            if (_map.Remove(key, out var old)) _lru.Remove(old);
            _map[key] = _lru.AddFirst((key, result, DateTime.UtcNow + _ttl));
            // With capacity 200, the 201st distinct entry evicts the least recently used one.
            while (_map.Count > _capacity)
            {
                _map.Remove(_lru.Last!.Value.Key);
                _lru.RemoveLast();
            }
        }
    }

    private static string Key(string modelId, string systemPrompt, string userMessage)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(modelId + "\0" + systemPrompt + "\0" + userMessage)));
}
