/*
 * Price breakdown of a shipping quote for a province and district, with the applied rule named in
 * Rule.
 */
namespace ObsaDex.Application.Contracts.Shipping;

public class ShippingQuoteDto
{
    public decimal Subtotal { get; set; }
    public decimal ShippingFee { get; set; }
    public decimal Discount { get; set; }
    public decimal GrandTotal { get; set; }
    public string Rule { get; set; } = "";
    public string? Province { get; set; }
    public string? District { get; set; }
}
