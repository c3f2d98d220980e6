/*
 * Serves admin-only create, read, update and delete endpoints for categories, which form a tree
 * through ParentId. Reads return AdminCategoryDto values, built by Map or, in List, by the same
 * projection inside the query. Writes take AdminCategoryWriteDto, trim and cap its text through
 * Truncate, and save through the injected AppDbContext. Create and Update check that the parent
 * exists, Update also refuses a parent that would make the tree cyclic, and Delete refuses while
 * child categories or products still point at the row.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.AspNetCore.RateLimiting;
using ObsaDex.Application.Contracts.Admin;
using ObsaDex.Domain;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Controllers;

/// <summary>
/// Every action requires the Admin role and is throttled by the rate-limiting policy registered as
/// "api".
/// </summary>
[ApiController]
[Route("api/Admin/categories")]
[Authorize(Roles = "Admin")]
[EnableRateLimiting("api")]
public class AdminCategoriesController : ControllerBase
{
    private readonly AppDbContext _db;

    public AdminCategoriesController(AppDbContext db) => _db = db;

    [HttpGet]
    public async Task<ActionResult<IReadOnlyList<AdminCategoryDto>>> List(CancellationToken cancellationToken)
    {
        // Sorting by Id after DisplayOrder keeps rows with equal DisplayOrder in a fixed order
        // between calls, and no tracking is needed because nothing is written back.
        var rows = await _db.Categories
            .AsNoTracking()
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Id)
            .Select(c => new AdminCategoryDto
            {
                Id = c.Id,
                Name = c.Name,
                Url = c.Url,
                ParentId = c.ParentId,
                Icon = c.Icon,
                DisplayOrder = c.DisplayOrder,
                IsActive = c.IsActive,
                CreatedAt = c.CreatedAt,
                Image = c.Image,
                Title = c.Title,
                Description = c.Description,
                Keywords = c.Keywords
            })
            .ToListAsync(cancellationToken);

        return Ok(rows);
    }

    [HttpGet("{id:int}")]
    public async Task<ActionResult<AdminCategoryDto>> Get(int id, CancellationToken cancellationToken)
    {
        var c = await _db.Categories.AsNoTracking().FirstOrDefaultAsync(x => x.Id == id, cancellationToken);
        if (c is null) return NotFound();
        return Ok(Map(c));
    }

    [HttpPost]
    public async Task<ActionResult<AdminCategoryDto>> Create(
        [FromBody] AdminCategoryWriteDto body,
        CancellationToken cancellationToken)
    {
        // A missing body or blank name is rejected before any database query runs.
        if (body is null || string.IsNullOrWhiteSpace(body.Name))
            return BadRequest(new { message = "Tên danh mục là bắt buộc." });

        var name = body.Name.Trim();
        // The trimmed name is rejected when over 200 characters rather than cut, unlike the
        // optional text fields, which Truncate shortens silently.
        if (name.Length > 200)
            return BadRequest(new { message = "Tên quá dài (tối đa 200)." });

        // A null ParentId makes a root category, and a given one must match an existing row or the
        // request gets a 400.
        if (body.ParentId.HasValue)
        {
            var parentOk = await _db.Categories.AnyAsync(c => c.Id == body.ParentId.Value, cancellationToken);
            if (!parentOk)
                return BadRequest(new { message = "ParentId không tồn tại." });
        }

        // An omitted DisplayOrder becomes 0 and an omitted IsActive becomes true; CreatedAt is set
        // here in UTC and Update never changes it.
        var entity = new Category
        {
            Name = name,
            Url = Truncate(body.Url, 500),
            ParentId = body.ParentId,
            Icon = Truncate(body.Icon, 500),
            DisplayOrder = body.DisplayOrder ?? 0,
            IsActive = body.IsActive ?? true,
            CreatedAt = DateTime.UtcNow,
            Image = Truncate(body.Image, 2000),
            Title = Truncate(body.Title, 250),
            Description = Truncate(body.Description, 350),
            Keywords = Truncate(body.Keywords, 350)
        };

        _db.Categories.Add(entity);
        await _db.SaveChangesAsync(cancellationToken);

        // entity.Id is read only after saving, so the 201 response carries the stored key and a
        // Location that points at Get.
        return CreatedAtAction(nameof(Get), new { id = entity.Id }, Map(entity));
    }

    [HttpPut("{id:int}")]
    public async Task<ActionResult<AdminCategoryDto>> Update(
        int id,
        [FromBody] AdminCategoryWriteDto body,
        CancellationToken cancellationToken)
    {
        if (body is null || string.IsNullOrWhiteSpace(body.Name))
            return BadRequest(new { message = "Tên danh mục là bắt buộc." });

        // The row is loaded with tracking, so the assignments below are what SaveChangesAsync
        // writes.
        var entity = await _db.Categories.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        if (entity is null) return NotFound();

        if (body.ParentId == id)
            return BadRequest(new { message = "Danh mục không thể là cha của chính nó." });

        if (body.ParentId.HasValue)
        {
            var parentOk = await _db.Categories.AnyAsync(c => c.Id == body.ParentId.Value, cancellationToken);
            if (!parentOk)
                return BadRequest(new { message = "ParentId không tồn tại." });
        }

        // A parent that is already a descendant of this category would close a cycle.
        for (var p = body.ParentId; p.HasValue;
             p = await _db.Categories.Where(c => c.Id == p).Select(c => c.ParentId).FirstOrDefaultAsync(cancellationToken))
            if (p == id)
                return BadRequest(new { message = "Danh mục cha không thể là danh mục con của nó." });

        // Execution reaches this point only when the walk above hit a root without meeting id. For
        // example, with 3 under 2 under 1, setting category 1's parent to 3 visits 3, then 2, then
        // 1, which equals id, so the request is refused. The name is assigned before its length
        // check, but that 400 returns before SaveChangesAsync, so nothing is stored.
        entity.Name = body.Name.Trim();
        if (entity.Name.Length > 200)
            return BadRequest(new { message = "Tên quá dài." });

        // Text fields are replaced rather than merged, so a field left null in the body clears the
        // stored value.
        entity.Url = Truncate(body.Url, 500);
        entity.ParentId = body.ParentId;
        entity.Icon = Truncate(body.Icon, 500);
        // DisplayOrder and IsActive differ from the text fields: a null value keeps the current
        // one.
        entity.DisplayOrder = body.DisplayOrder ?? entity.DisplayOrder;
        entity.IsActive = body.IsActive ?? entity.IsActive;
        entity.Image = Truncate(body.Image, 2000);
        entity.Title = Truncate(body.Title, 250);
        entity.Description = Truncate(body.Description, 350);
        entity.Keywords = Truncate(body.Keywords, 350);

        await _db.SaveChangesAsync(cancellationToken);
        return Ok(Map(entity));
    }

    [HttpDelete("{id:int}")]
    public async Task<IActionResult> Delete(int id, CancellationToken cancellationToken)
    {
        var entity = await _db.Categories.FirstOrDefaultAsync(c => c.Id == id, cancellationToken);
        if (entity is null) return NotFound();

        // Children are checked before products, so a category with both gets the child-category
        // conflict; either check returns 409 and nothing is removed.
        var hasChildren = await _db.Categories.AnyAsync(c => c.ParentId == id, cancellationToken);
        if (hasChildren)
            return Conflict(new { message = "Có danh mục con — xóa hoặc chuyển con trước." });

        var hasProducts = await _db.Products.AnyAsync(p => p.CategoryId == id, cancellationToken);
        if (hasProducts)
            return Conflict(new { message = "Còn sản phẩm thuộc danh mục — gỡ hoặc chuyển sản phẩm trước." });

        _db.Categories.Remove(entity);
        await _db.SaveChangesAsync(cancellationToken);
        return NoContent();
    }

    /// <summary>
    /// Copies every entity field onto the DTO; List repeats this mapping inline, so a field added
    /// here also has to be added there.
    /// </summary>
    private static AdminCategoryDto Map(Category c) => new()
    {
        Id = c.Id,
        Name = c.Name,
        Url = c.Url,
        ParentId = c.ParentId,
        Icon = c.Icon,
        DisplayOrder = c.DisplayOrder,
        IsActive = c.IsActive,
        CreatedAt = c.CreatedAt,
        Image = c.Image,
        Title = c.Title,
        Description = c.Description,
        Keywords = c.Keywords
    };

    /// <summary>
    /// Null or empty input becomes null; otherwise the value is trimmed and then cut to max
    /// characters, so a 260-character Title keeps its first 250. Input made only of spaces passes
    /// the first check and comes back as an empty string.
    /// </summary>
    private static string? Truncate(string? s, int max)
    {
        if (string.IsNullOrEmpty(s)) return null;
        s = s.Trim();
        return s.Length > max ? s[..max] : s;
    }
}
