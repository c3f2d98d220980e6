/*
 * Serves the signed-in user's own profile. Each action reads the user id from the NameIdentifier
 * claim and returns 401 when it is missing or not an integer. Otherwise it sends a MediatR query
 * or command for that id and maps the result to a status code.
 */
using System.Security.Claims;
using MediatR;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.RateLimiting;
using ObsaDex.Application.Contracts.Users;
using ObsaDex.Module.Users.Profile;

namespace ObsaDex.Controllers;

[ApiController]
[Route("api/[controller]")]
[Authorize]
[EnableRateLimiting("api")]
public class UserController : ControllerBase
{
    private int? GetCurrentUserId()
    {
        var sub = User.FindFirst(ClaimTypes.NameIdentifier)?.Value;
        // A claim value such as "42" yields 42, while an absent or non-numeric claim yields null.
        return int.TryParse(sub, out var id) ? id : null;
    }

    [HttpGet("me")]
    public async Task<ActionResult<UserProfileDto>> GetMe([FromServices] IMediator mediator)
    {
        var userId = GetCurrentUserId();
        if (userId is null)
            return Unauthorized();

        var me = await mediator.Send(new GetMeQuery(userId.Value));
        return me is null ? NotFound() : Ok(me);
    }

    [HttpPut("profile")]
    public async Task<IActionResult> UpdateProfile([FromBody] UpdateProfileRequest request, [FromServices] IMediator mediator)
    {
        var userId = GetCurrentUserId();
        if (userId is null)
            return Unauthorized(new { message = "Chưa đăng nhập." });
        if (request is null)
            return BadRequest(new { message = "Dữ liệu không hợp lệ." });

        var r = await mediator.Send(new UpdateProfileCommand(userId.Value, request));
        if (!r.Success)
        {
            // Failures are told apart by their message text: only this exact message becomes a
            // 404, and every other failure message becomes a 400.
            if (r.Message == "Không tìm thấy tài khoản.")
                return NotFound(new { message = r.Message });
            return BadRequest(new { message = r.Message });
        }

        // On success, the handler's own message is returned in the 200 body.
        return Ok(new { message = r.Message });
    }
}
