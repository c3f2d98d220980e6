/*
 * Exposes a public, rate-limited endpoint that lists categories, optionally filtered by parent id.
 * It sends a GetCategoriesQuery through MediatR and returns the result unchanged.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Catalog;
using ObsaDex.Module.Catalog.Categories;

namespace ObsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
[EnableRateLimiting("api")]
public class CategoriesController : ControllerBase
{
    private readonly IMediator _mediator;

    public CategoriesController(IMediator mediator)
    {
        _mediator = mediator;
    }

    [HttpGet]
    public async Task<IActionResult> GetCategories([FromQuery] int? parentId = null)
    {
        try
        {
            var categories = await _mediator.Send(new GetCategoriesQuery(parentId));
            return Ok(categories);
        }
        catch (Exception)
        {
            return StatusCode(500, new { error = "Lỗi khi tải danh mục." });
        }
    }
}
