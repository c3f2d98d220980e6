/*
 * Answers the product list and the by-slug and by-id lookups from the no-tracking
 * AppReadDbContext. All three end in MapAsync, so a single product and a page are shaped the same
 * way. MapAsync fetches primary images for the whole batch in one ProductImageUrlResolver call.
 * The list query bounds paging, applies the optional category and name filters, and pages in Id
 * order.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Catalog;
using ObsaDex.Domain;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Services;

namespace ObsaDex.Module.Catalog.Products;

public record GetProductsQuery(int? CategoryId, string? Search, int Page, int PageSize) : IRequest<List<ProductListDto>>;

public record GetProductBySlugQuery(string Slug) : IRequest<ProductListDto?>;

public record GetProductByIdQuery(int Id) : IRequest<ProductListDto?>;

public class ProductQueryHandlers :
    IRequestHandler<GetProductsQuery, List<ProductListDto>>,
    IRequestHandler<GetProductBySlugQuery, ProductListDto?>,
    IRequestHandler<GetProductByIdQuery, ProductListDto?>
{
    private readonly AppReadDbContext _read;

    public ProductQueryHandlers(AppReadDbContext read) => _read = read;

    public async Task<List<ProductListDto>> Handle(GetProductsQuery request, CancellationToken cancellationToken)
    {
        // The controller passes paging unchecked, so it is bounded here.
        var page = Math.Max(1, request.Page);
        // A page below 1 becomes 1, and the size is held to 1..100. For example, page=0 with
        // pageSize=1000 reads the first 100 products, and pageSize=0 reads one.
        var pageSize = Math.Clamp(request.PageSize, 1, 100);

        var query = _read.Products.AsQueryable();
        if (request.CategoryId.HasValue)
            query = query.Where(p => p.CategoryId == request.CategoryId);
        if (!string.IsNullOrWhiteSpace(request.Search))
        {
            // The search term is trimmed and matched as a substring of Name; a blank search adds
            // no filter.
            var term = request.Search.Trim();
            query = query.Where(p => p.Name.Contains(term));
        }

        // Ordering by Id before Skip keeps the pages stable. For categoryId=3, page 2 and size 10,
        // the first ten even ids are skipped and ids 22 through 40 come back.
        var products = await query
            .OrderBy(p => p.Id)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(cancellationToken);
        return await MapAsync(products, cancellationToken);
    }

    /// <summary>
    /// The slug is compared exactly as given; an unknown slug or id yields null.
    /// </summary>
    public Task<ProductListDto?> Handle(GetProductBySlugQuery request, CancellationToken cancellationToken)
        => FirstAsync(_read.Products.Where(p => p.Slug == request.Slug), cancellationToken);

    public Task<ProductListDto?> Handle(GetProductByIdQuery request, CancellationToken cancellationToken)
        => FirstAsync(_read.Products.Where(p => p.Id == request.Id), cancellationToken);

    private async Task<ProductListDto?> FirstAsync(IQueryable<Product> query, CancellationToken cancellationToken)
    {
        var product = await query.FirstOrDefaultAsync(cancellationToken);
        return product is null ? null : (await MapAsync(new List<Product> { product }, cancellationToken))[0];
    }

    private async Task<List<ProductListDto>> MapAsync(List<Product> products, CancellationToken cancellationToken)
    {
        // One image query covers every id in the batch instead of one query per product. Products
        // with no image rows are absent from the map.
        var imgMap = await ProductImageUrlResolver.GetPrimaryImageUrlsAsync(_read, products.Select(p => p.Id).ToList(), cancellationToken);
        return products.Select(p => new ProductListDto
        {
            Id = p.Id,
            Name = p.Name,
            Slug = p.Slug,
            ImageUrl = imgMap.TryGetValue(p.Id, out var img) ? img : p.ImageUrl,
            Price = p.Price,
            OldPrice = p.OldPrice,
            CategoryId = p.CategoryId
        }).ToList();
    }
}
