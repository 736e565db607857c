/*
 * Type-keyed publish/subscribe contract: handlers subscribe or unsubscribe for each event class,
 * and events are published by type.
 */
namespace BrasaVik.Core.Events;

public interface IEventAggregator
{
    void Subscribe<TEvent>(Action<TEvent> handler) where TEvent : class;
    void Unsubscribe<TEvent>(Action<TEvent> handler) where TEvent : class;
    void Publish<TEvent>(TEvent eventData) where TEvent : class;
}
