/*
 * Persisted product and its gallery images.
 */
namespace ObsaDex.Domain;

public class Product
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Slug { get; set; }
    public string? ImageUrl { get; set; }
    public decimal? Price { get; set; }
    public decimal? OldPrice { get; set; }
    public int? CategoryId { get; set; }
}

/// <summary>
/// ProductImageUrlResolver picks a product's image with IsPrimary set first, then the lowest
/// SortOrder, then the lowest Id.
/// </summary>
public class ProductImage
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ImageUrl { get; set; } = "";
    public bool IsPrimary { get; set; }
    public int SortOrder { get; set; }
}
