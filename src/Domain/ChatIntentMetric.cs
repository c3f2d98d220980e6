/*
 * Row for one cart add under a trimmed chat intent key, stamped in UTC by ChatIntentMetricService.
 */
namespace ObsaDex.Domain;

public class ChatIntentMetric
{
    public int Id { get; set; }
    public string IntentKey { get; set; } = "";
    public int ProductId { get; set; }
    public DateTime CreatedAt { get; set; }
}
