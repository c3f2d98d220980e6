using System;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;

namespace ObsaDex.Attributes;

/// <summary>
/// Attribute bắt buộc JWT Authentication - Authorization.
/// Controller/Action gắn [RequireJwt] trả về 401 nếu người dùng chưa được xác thực.
/// </summary>
[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
public class RequireJwtAttribute : Attribute, IAuthorizationFilter
{
    /// <summary>
    /// Lets the request through only when the identity is authenticated; a missing identity counts
    /// as not signed in.
    /// </summary>
    public void OnAuthorization(AuthorizationFilterContext context)
    {
        var user = context.HttpContext.User;
        if (user.Identity?.IsAuthenticated == true)
            return;

        // Setting Result stops the pipeline and answers 401 with a JSON message body.
        context.Result = new JsonResult(new { message = "Yêu cầu đăng nhập (JWT)." })
        {
            StatusCode = StatusCodes.Status401Unauthorized
        };
    }
}
