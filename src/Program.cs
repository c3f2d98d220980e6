/*
 * Builds the web API host: controllers, the MediatR handlers in this assembly, two SQLite contexts
 * on one connection string, request-scoped services, option sections, JWT bearer authentication
 * and a fixed-window rate limiter. Before it serves anything, it creates the schema if the
 * database is missing.
 */
using System.Text;
using Microsoft.AspNetCore.Authentication.JwtBearer;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.EntityFrameworkCore;
using Microsoft.IdentityModel.Tokens;
using ObsaDex.Application.Contracts.ApiKey;
using ObsaDex.Application.Contracts.Chat;
using ObsaDex.Application.Contracts.Email;
using ObsaDex.Infrastructure.Messaging;
using ObsaDex.Infrastructure.Persistence;
using ObsaDex.Infrastructure.Services;
using ObsaDex.Middleware;
using ObsaDex.Services;

var builder = WebApplication.CreateBuilder(args);
var config = builder.Configuration;

builder.Services.AddControllers();
builder.Services.AddMediatR(cfg => cfg.RegisterServicesFromAssembly(typeof(Program).Assembly));

builder.Services.AddDbContext<AppDbContext>(o => o.UseSqlite(config.GetConnectionString("Default")));
// Same database, but queries through this context skip change tracking by default, so writes
// belong on AppDbContext.
builder.Services.AddDbContext<AppReadDbContext>(o => o
    .UseSqlite(config.GetConnectionString("Default"))
    .UseQueryTrackingBehavior(QueryTrackingBehavior.NoTracking));
// Resolves to the request's existing AppDbContext instead of creating a new one.
builder.Services.AddScoped<IUnitOfWork>(sp => sp.GetRequiredService<AppDbContext>());
builder.Services.AddScoped<IEventBus, InProcessEventBus>();
builder.Services.AddScoped<IChatIntentMetricService, ChatIntentMetricService>();
builder.Services.AddScoped<IOrderEmailSender, SmtpOrderEmailSender>();
builder.Services.Configure<EmailSettings>(config.GetSection("Email"));
builder.Services.Configure<ApiKeyConfig>(config.GetSection("ApiKey"));

// Default inbound claim mapping turns "sub" into NameIdentifier and "role" into the role claim.
builder.Services.AddAuthentication(JwtBearerDefaults.AuthenticationScheme)
    .AddJwtBearer(o => o.TokenValidationParameters = new TokenValidationParameters
    {
        ValidIssuer = config["Jwt:Issuer"],
        ValidAudience = config["Jwt:Audience"],
        IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(config["Jwt:Key"] ?? "")),
        ValidAlgorithms = new[] { SecurityAlgorithms.HmacSha256 }
    });

builder.Services.AddRateLimiter(o =>
{
    // Rejected requests get 429 instead of the limiter's default 503.
    o.RejectionStatusCode = StatusCodes.Status429TooManyRequests;
    // The named policy binds its window options from the RateLimiting section and limits only
    // endpoints that name "api".
    o.AddFixedWindowLimiter("api", config.GetSection("RateLimiting").Bind);
});

var app = builder.Build();

// EnsureCreated builds the schema from the model when the database is absent. It applies no
// migrations and leaves an existing database as it is.
using (var scope = app.Services.CreateScope())
    scope.ServiceProvider.GetRequiredService<AppDbContext>().Database.EnsureCreated();

// Middleware runs in this order: the API key check sees each request before rate limiting, and
// authentication has to come before authorization so that authorization sees the user.
app.UseMiddleware<ApiKeyMiddleware>();
app.UseRateLimiter();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();

app.Run();
