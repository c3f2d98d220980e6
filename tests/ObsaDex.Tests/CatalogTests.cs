/*
 * End-to-end tests of the category and product endpoints through TestApp. Each test seeds rows
 * with SeedAsync, calls the HTTP API with a client, and checks ordering, filtering, image choice,
 * paging bounds and status codes.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Catalog;
using ObsaDex.Domain;

namespace ObsaDex.Tests;

public class CatalogTests
{
    /// <summary>
    /// Builds a category with only the fields these tests vary; it is active by default.
    /// </summary>
    private static Category Cat(int id, string name, int? parentId = null, int order = 0, bool active = true)
        => new() { Id = id, Name = name, ParentId = parentId, DisplayOrder = order, IsActive = active };

    [Fact]
    public async Task Categories_top_level_and_by_parent_skip_inactive()
    {
        using var app = new TestApp();
        // The top-level rows have orders 2 and 1 to test the DisplayOrder sort. The inactive rows
        // at both levels must be left out.
        await app.SeedAsync(Cat(1, "Phones", order: 2), Cat(2, "Laptops", order: 1), Cat(3, "Hidden", active: false),
            Cat(4, "Android", parentId: 1), Cat(5, "Old", parentId: 1, active: false));
        var client = app.CreateClient();
        var top = await client.GetFromJsonAsync<List<CategoryDto>>("/api/Categories");
        Assert.Equal(new[] { "Laptops", "Phones" }, top!.Select(c => c.Name));
        var children = await client.GetFromJsonAsync<List<CategoryDto>>("/api/Categories?parentId=1");
        Assert.Equal("Android", Assert.Single(children!).Name);

        // A failing query answers 500 with the message alone, no exception details.
        app.Query(db => db.Database.ExecuteSqlRaw("ALTER TABLE Categories RENAME TO Gone"));
        var failed = await client.GetAsync("/api/Categories");
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        // Assert.Single on the parsed dictionary requires the error body to have exactly one
        // property.
        Assert.Equal("Lỗi khi tải danh mục.", Assert.Single((await failed.Content.ReadFromJsonAsync<Dictionary<string, string>>())!).Value);
    }

    [Fact]
    public async Task Products_list_by_slug_and_by_id_with_primary_image()
    {
        using var app = new TestApp();
        // Product 1 has a SortOrder 0 image and an IsPrimary image with SortOrder 5, and the
        // primary one must win. Product 2 has no images, so it keeps its own ImageUrl.
        await app.SeedAsync(
            new Product { Id = 1, Name = "Phone", Slug = "phone", ImageUrl = "own.png", Price = 100m },
            new Product { Id = 2, Name = "Case", Slug = "case", ImageUrl = "case.png" },
            new ProductImage { ProductId = 1, ImageUrl = "first.png", SortOrder = 0 },
            new ProductImage { ProductId = 1, ImageUrl = "primary.png", IsPrimary = true, SortOrder = 5 });
        var client = app.CreateClient();
        var list = (await client.GetFromJsonAsync<List<ProductListDto>>("/api/Product"))!;
        Assert.Equal(new[] { "primary.png", "case.png" }, list.Select(p => p.ImageUrl));
        // The slug is sent padded with spaces and must still resolve to product 1, with its price
        // passed through unchanged.
        var bySlug = await client.GetFromJsonAsync<ProductListDto>("/api/Product/by-slug?slug=%20phone%20");
        Assert.Equal(1, bySlug!.Id);
        Assert.Equal(100m, bySlug.Price);
        var byId = await client.GetFromJsonAsync<ProductListDto>("/api/Product/2");
        Assert.Equal("case", byId!.Slug);
    }

    [Fact]
    public async Task Products_paging_is_bounded_and_filters_apply()
    {
        using var app = new TestApp();
        // Seeds 101 products, one more than the page cap, so an oversized request proves the cap.
        // Only id 7 is named Blue Kettle, and the even ids are in category 3.
        await app.SeedAsync(Enumerable.Range(1, 101)
            .Select(i => (object)new Product { Id = i, Name = i == 7 ? "Blue Kettle" : $"Item {i}", CategoryId = i % 2 == 0 ? 3 : null })
            .ToArray());
        var client = app.CreateClient();
        var page = (await client.GetFromJsonAsync<List<ProductListDto>>("/api/Product?page=0&pageSize=1000"))!;
        Assert.Equal(100, page.Count);
        Assert.Equal(1, page[0].Id);
        // pageSize=0 is raised to 1, so exactly one product comes back.
        Assert.Single((await client.GetFromJsonAsync<List<ProductListDto>>("/api/Product?pageSize=0"))!);
        Assert.Equal(7, Assert.Single((await client.GetFromJsonAsync<List<ProductListDto>>("/api/Product?search=Kettle"))!).Id);
        var inCategory = (await client.GetFromJsonAsync<List<ProductListDto>>("/api/Product?categoryId=3&page=2&pageSize=10"))!;
        // Page 2 of size 10 skips the even ids 2..20 and returns 22..40, which is 11..20 doubled.
        Assert.Equal(Enumerable.Range(11, 10).Select(i => i * 2), inCategory.Select(p => p.Id));
    }

    [Fact]
    public async Task Products_unknown_slug_or_id_is_404_and_blank_slug_is_400()
    {
        // Nothing is seeded, so every lookup misses.
        using var app = new TestApp();
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/Product/by-slug?slug=none")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/Product/42")).StatusCode);
        // A slug of only whitespace is refused with 400 instead of being looked up.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.GetAsync("/api/Product/by-slug?slug=%20")).StatusCode);
    }
}
