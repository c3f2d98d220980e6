/*
 * Order summary handed to IOrderEmailSender; every amount is nullable.
 */
namespace ObsaDex.Application.Contracts.Orders;

public class OrderDto
{
    public int Id { get; set; }
    public string? Status { get; set; }
    public decimal? Subtotal { get; set; }
    public decimal? ShippingFee { get; set; }
    public decimal? GrandTotal { get; set; }
    public List<OrderItemDto> Items { get; set; } = new();
}

public class OrderItemDto
{
    public string ProductName { get; set; } = "";
    public int? Quantity { get; set; }
    public decimal? Price { get; set; }
    /// <summary>
    /// The tests show that a given LineTotal is used as is, and a null one is computed as Price
    /// times Quantity.
    /// </summary>
    public decimal? LineTotal { get; set; }
}
