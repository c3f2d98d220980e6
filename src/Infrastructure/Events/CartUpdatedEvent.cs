/*
 * MediatR notification carrying the id of the user whose cart changed.
 */
using MediatR;

namespace ObsaDex.Infrastructure.Events;

public record CartUpdatedEvent(int UserId) : INotification;
