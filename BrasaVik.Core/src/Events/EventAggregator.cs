/*
 * Delivers each event to the handlers registered for its generic type argument. Subscribe and
 * Unsubscribe edit per-type lists under one lock, and Publish copies the list under that lock
 * before calling handlers outside it.
 */
using System.Collections.Concurrent;

namespace BrasaVik.Core.Events;

/// <summary>
/// Thread-safe pub/sub hub. Subscribers are called synchronously on the publishing thread.
/// </summary>
public class EventAggregator : IEventAggregator
{
    private readonly ConcurrentDictionary<Type, List<Delegate>> _handlers = [];
    private readonly object _lock = new();

    public void Subscribe<TEvent>(Action<TEvent> handler) where TEvent : class
    {
        var type = typeof(TEvent);
        lock (_lock)
        {
            // The lock guards the List, which the ConcurrentDictionary does not protect.
            // Subscribing the same handler twice makes it run twice.
            _handlers.GetOrAdd(type, _ => []).Add(handler);
        }
    }

    public void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : class
    {
        var type = typeof(TEvent);
        lock (_lock)
        {
            if (_handlers.TryGetValue(type, out var list))
            {
                // Removes only the first equal delegate, and leaves an emptied list in the map.
                list.Remove(handler);
            }
        }
    }

    public void Publish<TEvent>(TEvent eventData) where TEvent : class
    {
        var type = typeof(TEvent);
        List<Delegate> snapshot;
        lock (_lock)
        {
            if (!_handlers.TryGetValue(type, out var list))
                return;
            // Copying lets handlers subscribe or unsubscribe during delivery without changing the
            // list being iterated.
            snapshot = [.. list];
        }

        foreach (var handler in snapshot)
        {
            ((Action<TEvent>)handler)(eventData);
        }
    }
}
