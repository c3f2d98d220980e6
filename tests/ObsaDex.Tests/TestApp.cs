/*
 * Hosts the real application in memory, giving each instance its own SQLite file under the temp
 * folder and applying configuration overrides per instance. Tests seed and read the database
 * through short-lived DI scopes. ClientFor signs tokens with the same Jwt settings the running app
 * reads, so they pass validation. Disposal stops the host, then releases pooled SQLite connections
 * and deletes the file.
 */
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;
using ObsaDex.Infrastructure.Persistence;

namespace ObsaDex.Tests;

/// <summary>The real Program on a temp SQLite file of its own, with settings overridden per test.</summary>
public sealed class TestApp : WebApplicationFactory<Program>
{
    /// <summary>
    /// A fresh GUID per instance keeps tests, including parallel ones, from sharing a database
    /// file.
    /// </summary>
    private readonly string _dbPath = Path.Combine(Path.GetTempPath(), $"obsadex-test-{Guid.NewGuid():N}.db");
    private readonly (string Key, string Value)[] _settings;

    public TestApp(params (string Key, string Value)[] settings) => _settings = settings;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        // The connection string is set first, then the per-test settings in the order given.
        // Because the last setting for a key wins, a test could still override the connection
        // string itself.
        builder.UseSetting("ConnectionStrings:Default", $"Data Source={_dbPath}");
        foreach (var (key, value) in _settings)
            builder.UseSetting(key, value);
    }

    public async Task SeedAsync(params object[] rows)
    {
        // Each call uses its own scope and context, so the rows are saved and that context is
        // discarded before any request under test reads them.
        using var scope = Services.CreateScope();
        var db = scope.ServiceProvider.GetRequiredService<AppDbContext>();
        db.AddRange(rows);
        await db.SaveChangesAsync();
    }

    public T Query<T>(Func<AppDbContext, T> query)
    {
        using var scope = Services.CreateScope();
        // The query runs before the scope is disposed, so it must materialize its result (ToList,
        // Single) rather than return a deferred query.
        return query(scope.ServiceProvider.GetRequiredService<AppDbContext>());
    }

    /// <summary>A client carrying a token signed as the sign-in service signs it.</summary>
    public HttpClient ClientFor(int userId, string? role = null)
    {
        // Reads the Jwt section from the host's own configuration, so the issuer, audience and key
        // always match what the app validates against.
        var jwt = Services.GetRequiredService<IConfiguration>().GetSection("Jwt");
        // The user id goes in the sub claim. A role claim is added only when a role is given, so
        // plain users carry none.
        var claims = new List<Claim> { new("sub", userId.ToString()) };
        if (role != null) claims.Add(new Claim("role", role));
        var token = new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
        {
            Subject = new ClaimsIdentity(claims),
            Issuer = jwt["Issuer"],
            Audience = jwt["Audience"],
            Expires = DateTime.UtcNow.AddHours(1),
            SigningCredentials = new SigningCredentials(
                new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt["Key"]!)), SecurityAlgorithms.HmacSha256)
        });
        var client = CreateClient();
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return client;
    }

    protected override void Dispose(bool disposing)
    {
        // The host is disposed first so the app stops using the database. ClearAllPools then drops
        // pooled connections that could keep the file open and make File.Delete fail.
        base.Dispose(disposing);
        SqliteConnection.ClearAllPools();
        File.Delete(_dbPath);
    }
}
