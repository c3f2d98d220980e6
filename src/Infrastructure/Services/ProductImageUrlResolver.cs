using Microsoft.EntityFrameworkCore;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Infrastructure.Services;

public static class ProductImageUrlResolver
{
    /// <summary>
    /// Maps each product id to its primary image (IsPrimary first, then lowest SortOrder); products
    /// without images are left out so callers fall back to Product.ImageUrl.
    /// </summary>
    public static async Task<Dictionary<int, string>> GetPrimaryImageUrlsAsync(
        AppReadDbContext read, IReadOnlyCollection<int> productIds, CancellationToken cancellationToken)
    {
        var images = await read.ProductImages
            .Where(i => productIds.Contains(i.ProductId))
            .OrderByDescending(i => i.IsPrimary)
            .ThenBy(i => i.SortOrder)
            .ThenBy(i => i.Id)
            .ToListAsync(cancellationToken);

        return images.GroupBy(i => i.ProductId).ToDictionary(g => g.Key, g => g.First().ImageUrl);
    }
}
