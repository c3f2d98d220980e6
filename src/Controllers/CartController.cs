/*
 * Serves the signed-in user's shopping cart over HTTP. Reads go through the no-tracking read
 * context. Writes load tracked entities from the main context, commit them through the unit of
 * work, then publish a cart-updated event for that user. Every endpoint takes the user from the
 * NameIdentifier claim and scopes item lookups to that user's cart, so an item id from another
 * cart is treated as not found. Each mutating action ends by calling GetMyCart, so clients receive
 * the whole cart in the same shape as a plain GET.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using ObsaDex.Application.Contracts.Cart;
using ObsaDex.Infrastructure.Messaging;
using ObsaDex.Infrastructure.Persistence;
using System.Security.Claims;
using Product = ObsaDex.Domain.Product;
using CartEntity = ObsaDex.Domain.Cart;
using CartItemEntity = ObsaDex.Domain.CartItem;

namespace ObsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
[EnableRateLimiting("api")]
public class CartController : ControllerBase
{
    private readonly AppDbContext _db;
    private readonly AppReadDbContext _read;
    private readonly IUnitOfWork _unitOfWork;
    private readonly IEventBus _eventBus;
    private readonly ObsaDex.Application.Contracts.Chat.IChatIntentMetricService _chatIntentMetrics;
    private readonly ILogger<CartController> _logger;

    public CartController(
        AppDbContext db,
        AppReadDbContext read,
        IUnitOfWork unitOfWork,
        IEventBus eventBus,
        ObsaDex.Application.Contracts.Chat.IChatIntentMetricService chatIntentMetrics,
        ILogger<CartController> logger)
    {
        _db = db;
        _read = read;
        _unitOfWork = unitOfWork;
        _eventBus = eventBus;
        _chatIntentMetrics = chatIntentMetrics;
        _logger = logger;
    }

    /// <summary>
    /// Returns null when the claim is absent or is not an integer; every action turns that into 401
    /// Unauthorized.
    /// </summary>
    private int? GetCurrentUserId()
    {
        var sub = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        return int.TryParse(sub, out var id) ? id : null;
    }

    [HttpGet]
    [DisableRateLimiting] // Don't rate limit cart GET - it's called frequently and read-only
    public async Task<ActionResult<CartDto>> GetMyCart(CancellationToken cancellationToken)
    {
        try
        {
            var userId = GetCurrentUserId();
            if (userId == null)
            {
                // Logs the authentication flag and the raw claim to tell a missing or expired
                // token apart from a claim that does not parse as an integer.
                _logger.LogWarning(
                    "GET /api/Cart: không có user id (JWT thiếu/không hợp lệ/hết hạn?). IsAuthenticated={Auth}, NameIdentifier={Sub}",
                    User.Identity?.IsAuthenticated,
                    User.FindFirst(ClaimTypes.NameIdentifier)?.Value ?? "(null)");
                return Unauthorized();
            }
            // Use read-only context for read operations (better performance, no tracking)
            var cart = await _read.Carts.AsNoTracking().FirstOrDefaultAsync(c => c.UserId == userId, cancellationToken);

        if (cart == null)
        {
            // A user with no cart row yet gets an empty cart with CartId 0 instead of 404, so
            // callers need not handle a missing cart separately.
            return Ok(new CartDto { CartId = 0, Items = new List<CartItemDto>() });
        }

        // This is an inner join, so cart items whose product no longer exists are left out of the
        // response.
        var rows = await (from ci in _read.CartItems.AsNoTracking()
                          where ci.CartId == cart.Id
                          join p in _read.Products.AsNoTracking() on ci.ProductId equals p.Id
                          select new { ci, p })
            .ToListAsync(cancellationToken);

        var productIds = rows.Select(r => r.p.Id).Distinct().ToList();
        // Image URLs are resolved in one call for all distinct product ids rather than once per
        // row.
        var imgMap = await ObsaDex.Infrastructure.Services.ProductImageUrlResolver.GetPrimaryImageUrlsAsync(_read, productIds, cancellationToken);

        // When the resolver has no entry for a product, the product's own ImageUrl is used, and a
        // null stored quantity is shown as 1.
        var items = rows.Select(r => new CartItemDto
        {
            Id = r.ci.Id,
            ProductId = r.p.Id,
            ProductName = r.p.Name,
            ImageUrl = imgMap.TryGetValue(r.p.Id, out var resolved) ? resolved : r.p.ImageUrl,
            Price = r.p.Price,
            Quantity = r.ci.Quantity ?? 1
        }).ToList();

        return Ok(new CartDto { CartId = cart.Id, Items = items });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in GetMyCart");
            // The exception goes only to the log, and the client sees a generic message.
            return StatusCode(500, new { message = "Lỗi khi lấy giỏ hàng." });
        }
    }

    [HttpPost]
    public async Task<ActionResult<CartDto>> AddToCart([FromBody] AddToCartRequest request, CancellationToken cancellationToken)
    {
        var userId = GetCurrentUserId();
        if (userId == null) return Unauthorized();

        if (request.Quantity < 1) return BadRequest(new { message = "Số lượng phải >= 1." });

        var product = await _db.Products.FirstOrDefaultAsync(p => p.Id == request.ProductId, cancellationToken);
        if (product == null) return NotFound(new { message = "Không tìm thấy sản phẩm." });

        var cart = await _db.Carts.FirstOrDefaultAsync(c => c.UserId == userId, cancellationToken);

        // The first add for a user creates the cart and saves it at once, so cart.Id holds the
        // stored key before the new item references it.
        if (cart == null)
        {
            cart = new CartEntity { UserId = userId, CreatedAt = DateTime.UtcNow };
            _db.Carts.Add(cart);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
        }

        var existing = await _db.CartItems.FirstOrDefaultAsync(
            ci => ci.CartId == cart.Id && ci.ProductId == request.ProductId, cancellationToken);

        // Adding a product already in the cart raises its quantity instead of adding a second row.
        // For example, a stored 2 plus a requested 3 gives 5, and a null stored quantity counts as
        // 0, giving 3.
        if (existing != null)
        {
            existing.Quantity = (existing.Quantity ?? 0) + request.Quantity;
        }
        else
        {
            _db.CartItems.Add(new CartItemEntity
            {
                CartId = cart.Id,
                ProductId = request.ProductId,
                Quantity = request.Quantity
            });
        }

        // The metric and the event run only after the save returns, so a failed save throws before
        // either is recorded.
        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _chatIntentMetrics.RecordCartAddAsync(request.IntentKey, request.ProductId, cancellationToken);
        await _eventBus.PublishAsync(new Infrastructure.Events.CartUpdatedEvent(userId.Value), cancellationToken);
        return await GetMyCart(cancellationToken);
    }

    [HttpPut("{itemId:int}")]
    public async Task<ActionResult<CartDto>> UpdateItem(int itemId, [FromBody] UpdateCartItemRequest request, CancellationToken cancellationToken)
    {
        var userId = GetCurrentUserId();
        if (userId == null) return Unauthorized();

        var cart = await _db.Carts.FirstOrDefaultAsync(c => c.UserId == userId, cancellationToken);
        if (cart == null) return NotFound(new { message = "Không có giỏ hàng." });

        // Matching on both the item id and CartId means an item from another user's cart yields
        // 404.
        var item = await _db.CartItems.FirstOrDefaultAsync(
            ci => ci.Id == itemId && ci.CartId == cart.Id, cancellationToken);

        if (item == null) return NotFound(new { message = "Không tìm thấy mục trong giỏ." });

        // Any quantity below 1, including 0 or a negative value, deletes the item instead of
        // storing it.
        if (request.Quantity < 1)
        {
            _db.CartItems.Remove(item);
        }
        else
        {
            item.Quantity = request.Quantity;
        }

        await _unitOfWork.SaveChangesAsync(cancellationToken);
        await _eventBus.PublishAsync(new Infrastructure.Events.CartUpdatedEvent(userId.Value), cancellationToken);
        return await GetMyCart(cancellationToken);
    }

    [HttpDelete("{itemId:int}")]
    public async Task<ActionResult<CartDto>> RemoveItem(int itemId, CancellationToken cancellationToken)
    {
        var userId = GetCurrentUserId();
        if (userId == null) return Unauthorized();

        var cart = await _db.Carts.FirstOrDefaultAsync(c => c.UserId == userId, cancellationToken);
        // A missing cart or a missing item is not an error here: the current cart is returned,
        // nothing is saved and no event is published.
        if (cart == null) return await GetMyCart(cancellationToken);

        var item = await _db.CartItems.FirstOrDefaultAsync(
            ci => ci.Id == itemId && ci.CartId == cart.Id, cancellationToken);

        if (item != null)
        {
            _db.CartItems.Remove(item);
            await _unitOfWork.SaveChangesAsync(cancellationToken);
            await _eventBus.PublishAsync(new Infrastructure.Events.CartUpdatedEvent(userId.Value), cancellationToken);
        }

        return await GetMyCart(cancellationToken);
    }
}
