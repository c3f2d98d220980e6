/*
 * Wishlist line with product name, image and prices, plus the body for adding a product to the
 * wishlist.
 */
namespace ObsaDex.Application.Contracts.Wishlist;

public class WishlistItemDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? ImageUrl { get; set; }
    public decimal? Price { get; set; }
    public decimal? OldPrice { get; set; }
}

public class AddWishlistRequest
{
    public int ProductId { get; set; }
}
