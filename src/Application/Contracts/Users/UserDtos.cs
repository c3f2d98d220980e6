/*
 * Profile shape returned by GetMeQuery and the body of UpdateProfileCommand; the update body has
 * no Email, so it cannot change the email.
 */
namespace ObsaDex.Application.Contracts.Users;

public class UserProfileDto
{
    public int Id { get; set; }
    public string Email { get; set; } = "";
    public string? FullName { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
}

public class UpdateProfileRequest
{
    public string? FullName { get; set; }
    public string? Phone { get; set; }
    public string? Address { get; set; }
}
