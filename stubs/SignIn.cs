// Stand-in for the shop's sign-in service, which issues the JWTs and is not part of this repository.
// Prints an HS256 token for a user id (and optional role) signed with src/appsettings.json's Jwt section.
// Usage, from the repository root: dotnet run stubs/SignIn.cs -- <userId> [role]
#:package Microsoft.IdentityModel.JsonWebTokens@8.19.2
using System.Security.Claims;
using System.Text;
using System.Text.Json;
using Microsoft.IdentityModel.JsonWebTokens;
using Microsoft.IdentityModel.Tokens;

if (args.Length < 1 || !int.TryParse(args[0], out var userId))
{
    Console.Error.WriteLine("usage: dotnet run stubs/SignIn.cs -- <userId> [role]");
    return 1;
}

var jwt = JsonDocument.Parse(File.ReadAllText("src/appsettings.json")).RootElement.GetProperty("Jwt");
var claims = new List<Claim> { new("sub", userId.ToString()) };
if (args.Length > 1) claims.Add(new Claim("role", args[1]));

Console.WriteLine(new JsonWebTokenHandler().CreateToken(new SecurityTokenDescriptor
{
    Subject = new ClaimsIdentity(claims),
    Issuer = jwt.GetProperty("Issuer").GetString(),
    Audience = jwt.GetProperty("Audience").GetString(),
    Expires = DateTime.UtcNow.AddHours(8),
    SigningCredentials = new SigningCredentials(
        new SymmetricSecurityKey(Encoding.UTF8.GetBytes(jwt.GetProperty("Key").GetString()!)), SecurityAlgorithms.HmacSha256)
}));
return 0;
