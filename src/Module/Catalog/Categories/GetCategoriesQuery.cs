/*
 * Lists one level of the category tree. The handler reads through the no-tracking
 * AppReadDbContext, keeps active rows under the requested parent, sorts them, and projects
 * straight into CategoryDto, so only those columns are selected.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Catalog;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Module.Catalog.Categories;

/// <summary>Active categories under ParentId; null gives the top level.</summary>
public record GetCategoriesQuery(int? ParentId) : IRequest<List<CategoryDto>>;

public class GetCategoriesQueryHandler : IRequestHandler<GetCategoriesQuery, List<CategoryDto>>
{
    private readonly AppReadDbContext _read;

    public GetCategoriesQueryHandler(AppReadDbContext read) => _read = read;

    public Task<List<CategoryDto>> Handle(GetCategoriesQuery request, CancellationToken cancellationToken)
        => _read.Categories
            .Where(c => c.IsActive && c.ParentId == request.ParentId)
            .OrderBy(c => c.DisplayOrder)
            .ThenBy(c => c.Id)
            .Select(c => new CategoryDto
            {
                Id = c.Id,
                Name = c.Name,
                Url = c.Url,
                ParentId = c.ParentId,
                Icon = c.Icon,
                Image = c.Image,
                DisplayOrder = c.DisplayOrder
            })
            .ToListAsync(cancellationToken);
}
