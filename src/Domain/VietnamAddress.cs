/*
 * Persisted address entry with searchable text, display text, province and district.
 */
namespace ObsaDex.Domain;

public class VietnamAddress
{
    public int Id { get; set; }
    public string? SearchableText { get; set; }
    public string? FullDisplay { get; set; }
    public string? NewProvince { get; set; }
    public string? NewDistrict { get; set; }
}
