/*
 * EF Core model over the shop tables. AppDbContext tracks entities and serves as the unit of work
 * for writes. AppReadDbContext inherits every set and is what the query handlers read through.
 * Program points both at the same SQLite connection string.
 */
using Microsoft.EntityFrameworkCore;
using ObsaDex.Domain;

namespace ObsaDex.Infrastructure.Persistence;

public interface IUnitOfWork
{
    /// <summary>
    /// AppDbContext implements this itself, and Program resolves it to the request's AppDbContext,
    /// so saving through it commits that context's tracked changes.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}

public class AppDbContext : DbContext, IUnitOfWork
{
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    /// <summary>
    /// Lets a subclass pass its own options type. The public constructor accepts only
    /// DbContextOptions&lt;AppDbContext&gt;, so without this one AppReadDbContext could not call a
    /// base constructor.
    /// </summary>
    protected AppDbContext(DbContextOptions options) : base(options) { }

    public DbSet<Category> Categories => Set<Category>();
    public DbSet<Product> Products => Set<Product>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<Cart> Carts => Set<Cart>();
    public DbSet<CartItem> CartItems => Set<CartItem>();
    public DbSet<Wishlist> Wishlists => Set<Wishlist>();
    public DbSet<Vendor> Vendors => Set<Vendor>();
    public DbSet<VietnamAddress> VietnamAddresses => Set<VietnamAddress>();
    public DbSet<User> Users => Set<User>();
    public DbSet<ChatIntentMetric> ChatIntentMetrics => Set<ChatIntentMetric>();
}

/// <summary>The same model, registered with no tracking for queries.</summary>
public class AppReadDbContext : AppDbContext
{
    public AppReadDbContext(DbContextOptions<AppReadDbContext> options) : base(options) { }
}
