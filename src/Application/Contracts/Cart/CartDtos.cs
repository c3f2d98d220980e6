/*
 * Request and response bodies for the cart: a cart with its item lines, the body for adding a
 * product, and the body for changing an item's quantity.
 */
namespace ObsaDex.Application.Contracts.Cart;

public class CartDto
{
    public int CartId { get; set; }
    public List<CartItemDto> Items { get; set; } = new();
}

public class CartItemDto
{
    public int Id { get; set; }
    public int ProductId { get; set; }
    public string ProductName { get; set; } = "";
    public string? ImageUrl { get; set; }
    public decimal? Price { get; set; }
    public int Quantity { get; set; }
}

public class AddToCartRequest
{
    public int ProductId { get; set; }
    public int Quantity { get; set; }
    /// <summary>
    /// Optional; ChatIntentMetricService records nothing when it is null or blank.
    /// </summary>
    public string? IntentKey { get; set; }
}

public class UpdateCartItemRequest
{
    public int Quantity { get; set; }
}
