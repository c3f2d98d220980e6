/*
 * Quotes a shipping fee from a cart subtotal with no login and no database. Subtotals of 500,000
 * or more ship free, and anything lower pays a flat 30,000.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using ObsaDex.Application.Contracts.Shipping;

namespace ObsaDex.Controllers;

/// <summary>
/// API phi giao hang (tinh cong khai). MVP: mien phi khi subtotal >= 500.000; nguoc lai 30.000.
/// </summary>
[ApiController]
[Route("api/[controller]")]
[AllowAnonymous]
[EnableRateLimiting("api")]
public class ShippingController : ControllerBase
{
    private const decimal BaseFee = 30_000m;
    private const decimal FreeThreshold = 500_000m;

    /// <summary>Bao gia phi ship tu tong tien tam (subtotal).</summary>
    [HttpGet("quote")]
    public ActionResult<ShippingQuoteDto> Quote(
        [FromQuery] decimal subtotal = 0,
        [FromQuery] string? province = null,
        [FromQuery] string? district = null)
    {
        // Negative subtotals are clamped to 0, so they get the base fee and a grand total of
        // 30,000.
        var s = subtotal < 0 ? 0 : subtotal;
        // The threshold is inclusive: 499,999 gives a fee of 30,000 and a total of 529,999, while
        // 500,000 gives a fee of 0.
        var fee = s >= FreeThreshold ? 0m : BaseFee;
        var rule = s >= FreeThreshold
            ? $"Mien phi ship don tu {FreeThreshold:N0}d"
            : $"Phi co ban {BaseFee:N0}d";

        // Province and district are only echoed back, trimmed or null when blank, and they never
        // change the fee.
        var dto = new ShippingQuoteDto
        {
            Subtotal = s,
            ShippingFee = fee,
            Discount = 0,
            GrandTotal = s + fee,
            Rule = rule,
            Province = string.IsNullOrWhiteSpace(province) ? null : province.Trim(),
            District = string.IsNullOrWhiteSpace(district) ? null : district.Trim()
        };
        return Ok(dto);
    }
}
