/*
 * Exposes read-only product endpoints. Each one forwards its route or query values as a MediatR
 * query and maps the result to an HTTP response.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using ObsaDex.Module.Catalog.Products;

namespace ObsaDex.Controllers;

[Route("api/[controller]")]
[ApiController]
[EnableRateLimiting("api")]
public class ProductController : ControllerBase
{
    private readonly IMediator _mediator;
    public ProductController(IMediator mediator){ _mediator = mediator; }

    /// <summary>
    /// Filters and paging go to GetProductsQuery unchanged, so a request with no query string asks
    /// for page 1 of 24 items with no category or search filter.
    /// </summary>
    [HttpGet]
    public async Task<ActionResult<IEnumerable<ObsaDex.Application.Contracts.Catalog.ProductListDto>>>
        GetProducts([FromQuery] int? categoryId=null, [FromQuery] string? search=null, [FromQuery] int page=1, [FromQuery] int pageSize=24)
        => Ok(await _mediator.Send(new GetProductsQuery(categoryId, search, page, pageSize)));

    [HttpGet("by-slug")]
    public async Task<ActionResult<ObsaDex.Application.Contracts.Catalog.ProductListDto>>
        GetProductBySlug([FromQuery] string slug)
    {
        // Blank slugs get a 400 before any query is sent. Other slugs are trimmed first, so " abc
        // " finds the same product as "abc".
        if (string.IsNullOrWhiteSpace(slug))
            return BadRequest("Thiếu tham số slug.");

        var item = await _mediator.Send(new GetProductBySlugQuery(slug.Trim()));
        return item is null ? NotFound() : Ok(item);
    }

    /// <summary>
    /// Non-numeric segments do not match this route, and a null result from the handler becomes a
    /// 404.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<ActionResult<ObsaDex.Application.Contracts.Catalog.ProductListDto>>
        GetProduct(int id)
    {
        var item = await _mediator.Send(new GetProductByIdQuery(id));
        return item is null ? NotFound() : Ok(item);
    }
}
