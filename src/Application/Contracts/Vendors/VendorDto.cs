/*
 * Public shape of a vendor: id, name, slug and logo.
 */
namespace ObsaDex.Application.Contracts.Vendors;

public class VendorDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Slug { get; set; }
    public string? Logo { get; set; }
}
