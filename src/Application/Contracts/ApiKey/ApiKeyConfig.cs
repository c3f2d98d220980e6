/*
 * Options bound from the ApiKey configuration section; the key header name defaults to X-Api-Key.
 */
namespace ObsaDex.Application.Contracts.ApiKey;

public class ApiKeyConfig
{
    public bool Enabled { get; set; }
    public string HeaderName { get; set; } = "X-Api-Key";
    public List<string> Keys { get; set; } = new();
}
