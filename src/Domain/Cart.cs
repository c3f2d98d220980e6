/*
 * Persisted cart and its lines; a cart's UserId and a line's Quantity are both nullable.
 */
namespace ObsaDex.Domain;

public class Cart
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public DateTime CreatedAt { get; set; }
}

public class CartItem
{
    public int Id { get; set; }
    public int CartId { get; set; }
    public int ProductId { get; set; }
    public int? Quantity { get; set; }
}
