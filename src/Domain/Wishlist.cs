/*
 * Persisted wishlist row pairing a user with a product; both ids are nullable.
 */
namespace ObsaDex.Domain;

public class Wishlist
{
    public int Id { get; set; }
    public int? UserId { get; set; }
    public int? ProductId { get; set; }
}
