/*
 * Shapes a category for admin screens: AdminCategoryDto carries every column of the Category
 * entity, and AdminCategoryWriteDto carries the editable fields of a create or update body.
 */
namespace ObsaDex.Application.Contracts.Admin;

public class AdminCategoryDto
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string? Url { get; set; }
    public int? ParentId { get; set; }
    public string? Icon { get; set; }
    public int DisplayOrder { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? Image { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Keywords { get; set; }
}

/// <summary>
/// Every property here is nullable, DisplayOrder and IsActive included, so a body may leave out any
/// field and still bind. Id and CreatedAt have no place in this shape.
/// </summary>
public class AdminCategoryWriteDto
{
    public string? Name { get; set; }
    public string? Url { get; set; }
    public int? ParentId { get; set; }
    public string? Icon { get; set; }
    public int? DisplayOrder { get; set; }
    public bool? IsActive { get; set; }
    public string? Image { get; set; }
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Keywords { get; set; }
}
