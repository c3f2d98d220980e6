/*
 * Serves the signed-in user's wishlist over HTTP by listing, adding and removing products. Each
 * action reads the user id from the NameIdentifier claim and returns 401 when that claim is
 * missing or not an integer. The list is read through the read context, while the product check
 * and all writes go through the main context. Each listed item's image comes from the
 * primary-image resolver, falling back to the product's own ImageUrl when the resolver has no
 * entry for it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Wishlist;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Services;

namespace ObsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
[EnableRateLimiting("api")]
public class WishlistController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly AppReadDbContext _read;

    public WishlistController(AppDbContext db, AppReadDbContext read)
    {
        _db = db;
        _read = read;
    }

    /// <summary>
    /// Returns null when the claim is absent or not a whole number, such as "abc", and every action
    /// turns that null into 401.
    /// </summary>
    private int? GetCurrentUserId()
    {
        var claim = User.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value;
        if (int.TryParse(claim, out var id)) return id;
        return null;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<WishlistItemDto>>> GetMyWishlist(CancellationToken cancellationToken)
    {
        var userId = GetCurrentUserId();
        if (userId == null) return Unauthorized();

        // This is an inner join on the nullable ProductId, so wishlist rows with no matching
        // product are left out of the result.
        var rows = await _read.Wishlists
            .Where(w => w.UserId == userId)
            .Join(
                _read.Products,
                w => w.ProductId,
                p => (int?)p.Id,
                (w, p) => new { w, p })
            .ToListAsync(cancellationToken);

        // The same product could appear on several rows, so Distinct keeps each id once for the
        // single image lookup.
        var pids = rows.Select(r => r.p.Id).Distinct().ToList();
        var imgMap = await ProductImageUrlResolver.GetPrimaryImageUrlsAsync(_read, pids, cancellationToken);
        var items = rows.Select(r => new WishlistItemDto
        {
            Id = r.w.Id,
            ProductId = r.p.Id,
            ProductName = r.p.Name,
            ImageUrl = imgMap.TryGetValue(r.p.Id, out var img) ? img : r.p.ImageUrl,
            Price = r.p.Price,
            OldPrice = r.p.OldPrice
        }).ToList();
        return Ok(items);
    }

    [HttpPost]
    public async Task<IActionResult> Add([FromBody] AddWishlistRequest request, CancellationToken cancellationToken)
    {
        var userId = GetCurrentUserId();
        if (userId == null) return Unauthorized();

        var productExists = await _db.Products.AnyAsync(p => p.Id == request.ProductId, cancellationToken);
        if (!productExists) return NotFound(new { message = "Không tìm thấy sản phẩm." });

        // Adding a product that is already on the list returns 200 with a different message and
        // inserts no second row.
        var existing = await _db.Wishlists.AnyAsync(w => w.UserId == userId && w.ProductId == request.ProductId, cancellationToken);
        if (existing) return Ok(new { message = "Đã có trong danh sách yêu thích." });

        _db.Wishlists.Add(new Domain.Wishlist { UserId = userId, ProductId = request.ProductId });
        await _db.SaveChangesAsync(cancellationToken);
        return Ok(new { message = "Đã thêm vào yêu thích." });
    }

    [HttpDelete("{productId:int}")]
    public async Task<IActionResult> Remove(int productId, CancellationToken cancellationToken)
    {
        var userId = GetCurrentUserId();
        if (userId == null) return Unauthorized();

        // A missing row still returns 200 with the same message, so repeating a delete gives the
        // same response.
        var item = await _db.Wishlists
            .FirstOrDefaultAsync(x => x.UserId == userId && x.ProductId == productId, cancellationToken);
        if (item != null)
        {
            _db.Wishlists.Remove(item);
            await _db.SaveChangesAsync(cancellationToken);
        }
        return Ok(new { message = "Đã xóa khỏi yêu thích." });
    }
}
