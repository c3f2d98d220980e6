/*
 * Drives the endpoints that need a signed-in user (cart, wishlist, profile and admin categories)
 * with bearer tokens minted by TestApp.ClientFor. Every test starts from AppWithProductsAsync, so
 * the assertions can rely on its fixed ids. Response bodies are checked as DTOs. Where a side
 * effect matters, the database is read directly through TestApp.Query. Ownership and missing-user
 * cases use ids that have a valid token but no seeded row.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using ObsaDex.Application.Contracts.Admin;
using ObsaDex.Application.Contracts.Cart;
using ObsaDex.Application.Contracts.Users;
using ObsaDex.Application.Contracts.Wishlist;
using ObsaDex.Domain;

namespace ObsaDex.Tests;

public class SignedInTests
{
    /// <summary>
    /// Returns the TestApp undisposed, so each caller owns it and disposes it with using. Product 1
    /// carries its own ImageUrl, while product 2 has none and takes its picture from a primary
    /// ProductImage. Product 2 also has an OldPrice and belongs to category 1, which the cart,
    /// wishlist and category-delete tests depend on.
    /// </summary>
    private static async Task<TestApp> AppWithProductsAsync()
    {
        var app = new TestApp();
        await app.SeedAsync(
            new Product { Id = 1, Name = "Phone", ImageUrl = "phone.png", Price = 200m },
            new Product { Id = 2, Name = "Case", Price = 50m, OldPrice = 70m, CategoryId = 1 },
            new ProductImage { ProductId = 2, ImageUrl = "case-main.png", IsPrimary = true },
            new Category { Id = 1, Name = "Accessories", IsActive = true },
            new User { Id = 5, Email = "five@example.com", FullName = "Five" });
        return app;
    }

    [Fact]
    public async Task Cart_add_update_remove_and_read()
    {
        using var app = await AppWithProductsAsync();
        var client = app.ClientFor(5);
        var added = await (await client.PostAsJsonAsync("/api/Cart", new { productId = 2, quantity = 2 })).Content.ReadFromJsonAsync<CartDto>();
        var item = Assert.Single(added!.Items);
        // The cart line takes its image from the primary ProductImage because product 2 has no
        // ImageUrl of its own.
        Assert.Equal(("Case", "case-main.png", 2), (item.ProductName, item.ImageUrl, item.Quantity));

        var updated = await (await client.PutAsJsonAsync($"/api/Cart/{item.Id}", new { quantity = 4 })).Content.ReadFromJsonAsync<CartDto>();
        Assert.Equal(4, Assert.Single(updated!.Items).Quantity);
        var removed = await (await client.DeleteAsync($"/api/Cart/{item.Id}")).Content.ReadFromJsonAsync<CartDto>();
        Assert.Empty(removed!.Items);
        // Removing the last item leaves the cart itself in place, so the same CartId comes back.
        Assert.Equal(added.CartId, (await client.GetFromJsonAsync<CartDto>("/api/Cart"))!.CartId);

        // Renaming the CartItems table makes the next cart read fail in the database. The endpoint
        // turns that failure into a 500 with a fixed text under the message key.
        app.Query(db => db.Database.ExecuteSqlRaw("ALTER TABLE CartItems RENAME TO Gone"));
        var failed = await client.GetAsync("/api/Cart");
        Assert.Equal(HttpStatusCode.InternalServerError, failed.StatusCode);
        Assert.Equal("Lỗi khi lấy giỏ hàng.", (await failed.Content.ReadFromJsonAsync<Dictionary<string, string>>())!["message"]);
    }

    [Fact]
    public async Task Cart_rules_sum_reject_zero_remove_on_zero_record_intent_and_scope_to_owner()
    {
        using var app = await AppWithProductsAsync();
        var client = app.ClientFor(5);
        // Quantity zero is rejected on add, even though zero on update removes the line.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/api/Cart", new { productId = 1, quantity = 0 })).StatusCode);
        await client.PostAsJsonAsync("/api/Cart", new { productId = 1, quantity = 1, intentKey = " compare-phones " });
        // Adding the same product again sums into the existing line: 1 + 2 gives one item of
        // quantity 3.
        var cart = await (await client.PostAsJsonAsync("/api/Cart", new { productId = 1, quantity = 2 })).Content.ReadFromJsonAsync<CartDto>();
        var item = Assert.Single(cart!.Items);
        Assert.Equal(("phone.png", 3), (item.ImageUrl, item.Quantity));
        // Only the first add carried an intent key, so exactly one metric row exists, with the key
        // trimmed and tied to product 1.
        var metric = Assert.Single(app.Query(db => db.ChatIntentMetrics.ToList()));
        Assert.Equal(("compare-phones", 1), (metric.IntentKey, metric.ProductId));

        // User 6 has a cart of its own, yet updating user 5's item answers 404, so item lookup is
        // scoped to the caller.
        var other = app.ClientFor(6);
        await other.PostAsJsonAsync("/api/Cart", new { productId = 2, quantity = 1 });
        Assert.Equal(HttpStatusCode.NotFound, (await other.PutAsJsonAsync($"/api/Cart/{item.Id}", new { quantity = 9 })).StatusCode);

        // Setting quantity to zero deletes the line instead of storing zero.
        var emptied = await (await client.PutAsJsonAsync($"/api/Cart/{item.Id}", new { quantity = 0 })).Content.ReadFromJsonAsync<CartDto>();
        Assert.Empty(emptied!.Items);
    }

    [Fact]
    public async Task Wishlist_add_list_and_remove()
    {
        using var app = await AppWithProductsAsync();
        var client = app.ClientFor(5);
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Wishlist", new { productId = 2 })).StatusCode);
        // A second add of the same product still answers 200 and creates no duplicate, as the
        // single entry below shows.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsJsonAsync("/api/Wishlist", new { productId = 2 })).StatusCode);
        var list = await client.GetFromJsonAsync<List<WishlistItemDto>>("/api/Wishlist");
        var entry = Assert.Single(list!);
        // The wishlist entry exposes product 2's primary image and its OldPrice of 70.
        Assert.Equal(("case-main.png", 70m), (entry.ImageUrl, entry.OldPrice));
        Assert.Empty((await app.ClientFor(6).GetFromJsonAsync<List<WishlistItemDto>>("/api/Wishlist"))!);

        // Removal is by product id, not by wishlist entry id.
        await client.DeleteAsync("/api/Wishlist/2");
        Assert.Empty((await client.GetFromJsonAsync<List<WishlistItemDto>>("/api/Wishlist"))!);
    }

    [Fact]
    public async Task Unknown_product_is_404_and_no_token_is_401()
    {
        using var app = await AppWithProductsAsync();
        var client = app.ClientFor(5);
        // Unknown product ids are refused with 404 for both cart and wishlist.
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/Cart", new { productId = 99, quantity = 1 })).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsJsonAsync("/api/Wishlist", new { productId = 99 })).StatusCode);
        var anonymous = app.CreateClient();
        // A client without a bearer token gets 401 on every protected area, the admin route
        // included.
        foreach (var url in new[] { "/api/Cart", "/api/Wishlist", "/api/User/me", "/api/Admin/categories" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await anonymous.GetAsync(url)).StatusCode);
    }

    [Fact]
    public async Task Profile_me_and_update()
    {
        using var app = await AppWithProductsAsync();
        var client = app.ClientFor(5);
        Assert.Equal("five@example.com", (await client.GetFromJsonAsync<UserProfileDto>("/api/User/me"))!.Email);
        // Fields arrive padded with spaces and are stored trimmed, as the following read shows.
        var put = await client.PutAsJsonAsync("/api/User/profile", new { fullName = "  Nguyen Van Nam ", phone = " 0901 ", address = "Ha Noi" });
        Assert.Equal(HttpStatusCode.OK, put.StatusCode);
        var me = await client.GetFromJsonAsync<UserProfileDto>("/api/User/me");
        Assert.Equal(("Nguyen Van Nam", "0901", "Ha Noi"), (me!.FullName, me.Phone, me.Address));
    }

    [Fact]
    public async Task Profile_unknown_user_is_404_and_blank_name_is_400()
    {
        using var app = await AppWithProductsAsync();
        // User 77 has a valid token but no database row, so both reading and updating the profile
        // answer 404.
        var stranger = app.ClientFor(77);
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.GetAsync("/api/User/me")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await stranger.PutAsJsonAsync("/api/User/profile", new { fullName = "X" })).StatusCode);
        var blank = await app.ClientFor(5).PutAsJsonAsync("/api/User/profile", new { fullName = " " });
        Assert.Equal(HttpStatusCode.BadRequest, blank.StatusCode);
        // The rejected blank name left the stored name unchanged.
        Assert.Equal("Five", app.Query(db => db.Users.Single()).FullName);
    }

    [Fact]
    public async Task AdminCategories_create_list_get_update_delete()
    {
        using var app = await AppWithProductsAsync();
        // An Admin role claim is enough here: user 1 has no seeded row, yet the admin calls
        // succeed.
        var admin = app.ClientFor(1, "Admin");
        var created = await admin.PostAsJsonAsync("/api/Admin/categories", new { name = " Phones ", parentId = 1, displayOrder = 3 });
        Assert.Equal(HttpStatusCode.Created, created.StatusCode);
        var dto = (await created.Content.ReadFromJsonAsync<AdminCategoryDto>())!;
        // The name is trimmed, and a new category is active by default.
        Assert.Equal(("Phones", 1, 3, true), (dto.Name, dto.ParentId, dto.DisplayOrder, dto.IsActive));
        // Two categories: the seeded Accessories plus the new one.
        Assert.Equal(2, (await admin.GetFromJsonAsync<List<AdminCategoryDto>>("/api/Admin/categories"))!.Count);

        var updated = await admin.PutAsJsonAsync($"/api/Admin/categories/{dto.Id}", new { name = "Mobile", isActive = false });
        var after = (await updated.Content.ReadFromJsonAsync<AdminCategoryDto>())!;
        // The update sent neither parentId nor displayOrder. The parent is cleared to null, while
        // DisplayOrder keeps 3.
        Assert.Equal(("Mobile", (int?)null, 3, false), (after.Name, after.ParentId, after.DisplayOrder, after.IsActive));
        Assert.Equal("Mobile", (await admin.GetFromJsonAsync<AdminCategoryDto>($"/api/Admin/categories/{dto.Id}"))!.Name);

        // Delete answers 204, and the category is gone afterwards.
        Assert.Equal(HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/Admin/categories/{dto.Id}")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync($"/api/Admin/categories/{dto.Id}")).StatusCode);
    }

    [Fact]
    public async Task AdminCategories_rules_role_validation_and_conflicts()
    {
        using var app = await AppWithProductsAsync();
        // A signed-in user without the Admin role is forbidden, hence 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await app.ClientFor(5).GetAsync("/api/Admin/categories")).StatusCode);
        var admin = app.ClientFor(1, "Admin");
        // A blank name, a parent id that does not exist, and a category made its own parent are
        // each rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/Admin/categories", new { name = " " })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsJsonAsync("/api/Admin/categories", new { name = "A", parentId = 99 })).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsJsonAsync("/api/Admin/categories/1", new { name = "A", parentId = 1 })).StatusCode);

        // Category 1 holds product 2, then also a child.
        Assert.Equal(HttpStatusCode.Conflict, (await admin.DeleteAsync("/api/Admin/categories/1")).StatusCode);
        // The child is seeded straight into the database, bypassing the API's parent checks.
        await app.SeedAsync(new Category { Id = 2, Name = "Child", ParentId = 1 });
        var conflict = await admin.DeleteAsync("/api/Admin/categories/1");
        Assert.Equal(HttpStatusCode.Conflict, conflict.StatusCode);
        // With both a product and a child present, the conflict body carries the child-category
        // wording.
        Assert.Contains("danh mục con", await conflict.Content.ReadAsStringAsync());
    }
}
