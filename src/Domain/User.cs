/*
 * Persisted user account with optional name, phone and address.
 */
namespace ObsaDex.Domain;

public class User
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string? FullName { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
}
