/*
 * Stores one ChatIntentMetric row for each cart add that carries an intent key, and saves it at
 * once.
 */
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Domain;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Infrastructure.Services;

public class ChatIntentMetricService : IChatIntentMetricService
{
    private readonly AppDbContext _db;

    public ChatIntentMetricService(AppDbContext db) => _db = db;

    public async Task RecordCartAddAsync(string? intentKey, int productId, CancellationToken cancellationToken)
    {
        // A null, empty or whitespace key records nothing and skips the save.
        if (string.IsNullOrWhiteSpace(intentKey)) return;

        _db.ChatIntentMetrics.Add(new ChatIntentMetric
        {
            IntentKey = intentKey.Trim(),
            ProductId = productId,
            CreatedAt = DateTime.UtcNow
        });
        // SaveChangesAsync commits every pending change on this request-scoped AppDbContext, not
        // only the new row.
        await _db.SaveChangesAsync(cancellationToken);
    }
}
