/*
 * Lists vendors and fetches one by id straight from the read database context. Each row is
 * projected to VendorDto, so only id, name, slug and logo are selected.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Vendors;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
[EnableRateLimiting("api")]
public class VendorsController : ControllerBase
{
    private readonly AppReadDbContext _context;

    public VendorsController(AppReadDbContext context)
    {
        _context = context;
    }

    [HttpGet]
    public async Task<ActionResult<IEnumerable<VendorDto>>> GetVendors()
    {
        // This is a no-tracking query sorted by name, and an empty table yields 200 with an empty
        // list rather than a 404.
        var vendors = await _context.Vendors
            .AsNoTracking()
            .OrderBy(v => v.Name)
            .Select(v => new VendorDto
            {
                Id = v.Id,
                Name = v.Name,
                Slug = v.Slug,
                Logo = v.Logo
            })
            .ToListAsync();

        return Ok(vendors);
    }

    /// <summary>
    /// Non-numeric id segments do not match this route.
    /// </summary>
    [HttpGet("{id:int}")]
    public async Task<ActionResult<VendorDto>> GetVendor(int id)
    {
        var vendor = await _context.Vendors
            .AsNoTracking()
            .Where(x => x.Id == id)
            .Select(x => new VendorDto
            {
                Id = x.Id,
                Name = x.Name,
                Slug = x.Slug,
                Logo = x.Logo
            })
            .FirstOrDefaultAsync();

        // FirstOrDefaultAsync gives null when no row has the id, and that maps to a 404.
        return vendor == null ? NotFound() : Ok(vendor);
    }
}
