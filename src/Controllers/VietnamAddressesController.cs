/*
 * Backs anonymous address lookups over the VietnamAddresses table: a free-text search that returns
 * display suggestions, a distinct province list, and the distinct districts for a chosen province.
 * All three use the read context and return an empty list rather than an error when the input is
 * too short or missing.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.VietnamAddresses;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
[AllowAnonymous]
[EnableRateLimiting("api")]
public class VietnamAddressesController : ControllerBase
{
    private readonly AppReadDbContext _read;

    public VietnamAddressesController(AppReadDbContext read)
    {
        _read = read;
    }

    /// <summary>Tim goi y dia chi giao hang theo tu khoa.</summary>
    [HttpGet("search")]
    public async Task<ActionResult<IReadOnlyList<VietnamAddressSearchResultDto>>> Search(
        [FromQuery] string? q,
        [FromQuery] int take = 40,
        CancellationToken cancellationToken = default)
    {
        // Keeps the result size between 1 and 80, so take=0 becomes 1 and take=500 becomes 80.
        take = Math.Clamp(take, 1, 80);
        var term = (q ?? "").Trim().ToLowerInvariant();
        // Terms shorter than two characters after trimming, including a null q, return an empty
        // list without touching the database.
        if (term.Length < 2)
            return Ok(Array.Empty<VietnamAddressSearchResultDto>());

        // Both the column and the term are lowercased, so matching ignores case. Rows with no
        // SearchableText are skipped, and results are sorted by display text before the take is
        // applied.
        var rows = await _read.VietnamAddresses
            .Where(a => a.SearchableText != null && a.SearchableText.ToLower().Contains(term))
            .OrderBy(a => a.FullDisplay)
            .Take(take)
            .Select(a => new VietnamAddressSearchResultDto
            {
                Id = a.Id,
                FullDisplay = a.FullDisplay,
                Province = a.NewProvince,
                District = a.NewDistrict
            })
            .ToListAsync(cancellationToken);

        return Ok(rows);
    }

    [HttpGet("provinces")]
    public async Task<ActionResult<IReadOnlyList<string>>> Provinces(CancellationToken cancellationToken)
    {
        // Blank provinces are excluded and duplicates removed, and at most the first 200 names in
        // sort order are returned.
        var list = await _read.VietnamAddresses
            .Where(a => a.NewProvince != null && a.NewProvince != "")
            .Select(a => a.NewProvince!)
            .Distinct()
            .OrderBy(p => p)
            .Take(200)
            .ToListAsync(cancellationToken);
        return Ok(list);
    }

    [HttpGet("districts")]
    public async Task<ActionResult<IReadOnlyList<string>>> Districts([FromQuery] string? province, CancellationToken cancellationToken = default)
    {
        var p = (province ?? "").Trim();
        if (string.IsNullOrEmpty(p))
            return Ok(Array.Empty<string>());
        // A province matches either exactly or by containing the given text, so a short fragment
        // can return districts from several provinces. The result is capped at 500 names.
        var list = await _read.VietnamAddresses
            .Where(a => a.NewDistrict != null && a.NewDistrict != "" && a.NewProvince != null && a.NewProvince != "" &&
                        (a.NewProvince == p || a.NewProvince.Contains(p)))
            .Select(a => a.NewDistrict!)
            .Distinct()
            .OrderBy(d => d)
            .Take(500)
            .ToListAsync(cancellationToken);
        return Ok(list);
    }
}
