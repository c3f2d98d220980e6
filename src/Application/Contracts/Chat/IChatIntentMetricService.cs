/*
 * Contract for recording that a product was added to the cart under a chat intent key.
 */
namespace ObsaDex.Application.Contracts.Chat;

public interface IChatIntentMetricService
{
    Task RecordCartAddAsync(string? intentKey, int productId, CancellationToken cancellationToken);
}
