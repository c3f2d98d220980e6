/*
 * Callers depend on IEventBus rather than on MediatR. InProcessEventBus, registered per request in
 * Program, hands each event to MediatR's IPublisher within the same process.
 */
using MediatR;

namespace ObsaDex.Infrastructure.Messaging;

public interface IEventBus
{
    /// <summary>
    /// Awaiting the returned task waits on the publisher, so exceptions from handlers reach the
    /// caller.
    /// </summary>
    Task PublishAsync<TEvent>(TEvent @event, CancellationToken cancellationToken) where TEvent : INotification;
}

/// <summary>Publishes events in process to their MediatR notification handlers.</summary>
public class InProcessEventBus : IEventBus
{
    private readonly IPublisher _publisher;

    public InProcessEventBus(IPublisher publisher) => _publisher = publisher;

    public Task PublishAsync<TEvent>(TEvent @event, CancellationToken cancellationToken) where TEvent : INotification
        => _publisher.Publish(@event, cancellationToken);
}
