/*
 * One address search hit, with its display text, province and district.
 */
namespace ObsaDex.Application.Contracts.VietnamAddresses;

public class VietnamAddressSearchResultDto
{
    public int Id { get; set; }
    public string? FullDisplay { get; set; }
    public string? Province { get; set; }
    public string? District { get; set; }
}
