/*
 * Exercises the anonymous endpoints end to end through TestApp: shipping quotes, vendor lookup,
 * Vietnam address search, the API-key gate and the rate limiter. Each test builds its own TestApp,
 * so database rows, configuration overrides and rate-limit counters never carry over between
 * tests. Rows are seeded straight into the database with SeedAsync before a client is created, and
 * responses are read back as the application's DTOs.
 */
using System.Net;
using System.Net.Http.Json;
using ObsaDex.Application.Contracts.Shipping;
using ObsaDex.Application.Contracts.Vendors;
using ObsaDex.Application.Contracts.VietnamAddresses;
using ObsaDex.Domain;

namespace ObsaDex.Tests;

public class PublicJobsTests
{
    [Fact]
    public async Task ShippingQuote_below_threshold_pays_base_fee()
    {
        using var app = new TestApp();
        // 499,999 is one below the free-shipping threshold that the next test shows, so the 30,000
        // base fee is added: 499,999 + 30,000 = 529,999. The province arrives URL-encoded with
        // spaces around it and comes back trimmed.
        var q = await app.CreateClient().GetFromJsonAsync<ShippingQuoteDto>("/api/Shipping/quote?subtotal=499999&province=%20HN%20");
        Assert.Equal(30_000m, q!.ShippingFee);
        Assert.Equal(529_999m, q.GrandTotal);
        Assert.Equal("HN", q.Province);
    }

    [Fact]
    public async Task ShippingQuote_threshold_is_inclusive_and_negative_subtotal_is_zero()
    {
        using var app = new TestApp();
        var client = app.CreateClient();
        // Exactly 500,000 already ships free, so the threshold is inclusive.
        var free = await client.GetFromJsonAsync<ShippingQuoteDto>("/api/Shipping/quote?subtotal=500000");
        Assert.Equal(0m, free!.ShippingFee);
        Assert.Equal(500_000m, free.GrandTotal);
        // A negative subtotal is floored to zero before the fee is chosen, so it pays the base fee
        // and totals 0 + 30,000.
        var negative = await client.GetFromJsonAsync<ShippingQuoteDto>("/api/Shipping/quote?subtotal=-100");
        Assert.Equal(0m, negative!.Subtotal);
        Assert.Equal(30_000m, negative.GrandTotal);
    }

    [Fact]
    public async Task Vendors_list_by_name_and_get_by_id()
    {
        using var app = new TestApp();
        // Seeded out of name order so the list assertion shows the endpoint sorts by name rather
        // than by insertion order.
        await app.SeedAsync(new Vendor { Name = "Zeta", Slug = "zeta" }, new Vendor { Name = "Alpha", Slug = "alpha", Logo = "a.png" });
        var client = app.CreateClient();
        var list = (await client.GetFromJsonAsync<List<VendorDto>>("/api/Vendors"))!;
        Assert.Equal(new[] { "Alpha", "Zeta" }, list.Select(v => v.Name));
        var one = await client.GetFromJsonAsync<VendorDto>($"/api/Vendors/{list[0].Id}");
        Assert.Equal("a.png", one!.Logo);
        // No vendor with this id is seeded, so lookup answers 404 rather than an empty body.
        Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/Vendors/999")).StatusCode);
    }

    /// <summary>
    /// SearchableText holds the lower-cased district and province joined by a space, for example
    /// "hoan kiem ha noi"; FullDisplay joins them with a comma.
    /// </summary>
    private static VietnamAddress Address(string district, string province = "Ha Noi") => new()
    {
        SearchableText = $"{district} {province}".ToLowerInvariant(),
        FullDisplay = $"{district}, {province}",
        NewProvince = province,
        NewDistrict = district
    };

    [Fact]
    public async Task VietnamAddresses_search_provinces_and_districts()
    {
        using var app = new TestApp();
        await app.SeedAsync(Address("Ba Dinh"), Address("Hoan Kiem"), Address("Quan 1", "Ho Chi Minh"));
        var client = app.CreateClient();
        // The query is trimmed and matched regardless of case, so " KIEM" finds only Hoan Kiem.
        var found = await client.GetFromJsonAsync<List<VietnamAddressSearchResultDto>>("/api/VietnamAddresses/search?q=%20KIEM");
        Assert.Equal("Hoan Kiem", Assert.Single(found!).District);
        Assert.Equal(new[] { "Ha Noi", "Ho Chi Minh" }, await client.GetFromJsonAsync<List<string>>("/api/VietnamAddresses/provinces"));
        // province=Noi matches Ha Noi by part of its name and returns its two districts in name
        // order. A blank province returns an empty list rather than every district.
        Assert.Equal(new[] { "Ba Dinh", "Hoan Kiem" }, await client.GetFromJsonAsync<List<string>>("/api/VietnamAddresses/districts?province=Noi"));
        Assert.Empty((await client.GetFromJsonAsync<List<string>>("/api/VietnamAddresses/districts?province=%20"))!);
    }

    [Fact]
    public async Task VietnamAddresses_search_clamps_take_and_ignores_short_terms()
    {
        using var app = new TestApp();
        // 85 matching rows, more than the 80-row cap, so the cap can be observed.
        await app.SeedAsync(Enumerable.Range(1, 85).Select(i => (object)Address($"Phuong {i}")).ToArray());
        var client = app.CreateClient();
        // take=0 is raised to one result and take=500 is cut to 80. A term that trims to a single
        // character returns nothing.
        Assert.Single((await client.GetFromJsonAsync<List<VietnamAddressSearchResultDto>>("/api/VietnamAddresses/search?q=phuong&take=0"))!);
        Assert.Equal(80, (await client.GetFromJsonAsync<List<VietnamAddressSearchResultDto>>("/api/VietnamAddresses/search?q=phuong&take=500"))!.Count);
        Assert.Empty((await client.GetFromJsonAsync<List<VietnamAddressSearchResultDto>>("/api/VietnamAddresses/search?q=%20p%20"))!);
    }

    [Fact]
    public async Task ApiKey_gate_refuses_missing_or_wrong_key_and_passes_good_key_and_addresses()
    {
        // Turns the key check on with one accepted key, given as the first element of the Keys
        // configuration array.
        using var app = new TestApp(("ApiKey:Enabled", "true"), ("ApiKey:Keys:0", "secret-key"));
        var client = app.CreateClient();
        var missing = await client.GetAsync("/api/Vendors");
        Assert.Equal(HttpStatusCode.Unauthorized, missing.StatusCode);
        Assert.Contains("API Key", await missing.Content.ReadAsStringAsync());

        var wrong = new HttpRequestMessage(HttpMethod.Get, "/api/Vendors") { Headers = { { "X-Api-Key", "other" } } };
        Assert.Equal(HttpStatusCode.Unauthorized, (await client.SendAsync(wrong)).StatusCode);
        var good = new HttpRequestMessage(HttpMethod.Get, "/api/Vendors") { Headers = { { "X-Api-Key", "secret-key" } } };
        Assert.Equal(HttpStatusCode.OK, (await client.SendAsync(good)).StatusCode);
        // The address endpoints stay reachable without a key while the gate is on.
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/VietnamAddresses/provinces")).StatusCode);
    }

    [Fact]
    public async Task RateLimiter_answers_429_past_the_permit_limit()
    {
        // A permit limit of 2 lets the first two requests through and refuses the third with 429.
        // The fresh TestApp guarantees that no earlier test has spent permits.
        using var app = new TestApp(("RateLimiting:PermitLimit", "2"));
        var client = app.CreateClient();
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/Vendors")).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await client.GetAsync("/api/Vendors")).StatusCode);
        Assert.Equal(HttpStatusCode.TooManyRequests, (await client.GetAsync("/api/Vendors")).StatusCode);
    }
}
