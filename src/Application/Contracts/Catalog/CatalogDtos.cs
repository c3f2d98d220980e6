/*
 * Read shapes for the catalog: ProductQueryHandlers return ProductListDto, and
 * GetCategoriesQueryHandler projects CategoryDto from active categories.
 */
namespace ObsaDex.Application.Contracts.Catalog;

public class ProductListDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Slug { get; set; }
    /// <summary>
    /// Holds the product's primary gallery image when it has one, otherwise the product's own
    /// ImageUrl.
    /// </summary>
    public string? ImageUrl { get; set; }
    public decimal? Price { get; set; }
    public decimal? OldPrice { get; set; }
    public int? CategoryId { get; set; }
}

public class CategoryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Url { get; set; }
    public int? ParentId { get; set; }
    public string? Icon { get; set; }
    public string? Image { get; set; }
    public int DisplayOrder { get; set; }
}
