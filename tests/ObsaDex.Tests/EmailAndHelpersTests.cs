/*
 * Tests the SMTP order email sender against netDumbster's SimpleSmtpServer, and also the
 * RequireJwt authorization filter and OAuthReturnUrlHelper.Normalize. xUnit creates a new class
 * instance for each test, so every test starts its own server, which Dispose stops. EmailApp
 * points a TestApp's Email settings at that server, Sender resolves IOrderEmailSender from a new
 * scope, and Mime parses the raw received data so headers can be checked.
 */
using System.Security.Claims;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using MimeKit;
using netDumbster.smtp;
using ObsaDex.Application.Contracts.Email;
using ObsaDex.Application.Contracts.Orders;
using ObsaDex.Attributes;
using ObsaDex.OAuth;

namespace ObsaDex.Tests;

public sealed class EmailAndHelpersTests : IDisposable
{
    private readonly SimpleSmtpServer _smtp = SimpleSmtpServer.Start();

    public void Dispose() => _smtp.Dispose();

    private TestApp EmailApp(bool enabled, params (string, string)[] more) => new(more.Concat(new[]
    {
        ("Email:Enabled", enabled.ToString()),
        ("Email:Port", _smtp.Configuration.Port.ToString()),
        ("Email:From", "orders@example.com"),
        ("Email:OrderNotificationEmail", "shop@example.com")
    }).ToArray());

    private static IOrderEmailSender Sender(TestApp app)
        => app.Services.CreateScope().ServiceProvider.GetRequiredService<IOrderEmailSender>();

    private static MimeMessage Mime(SmtpMessage m) => MimeMessage.Load(new MemoryStream(Encoding.UTF8.GetBytes(m.Data)));

    /// <summary>
    /// Subtotal and GrandTotal stay null. Phone has no LineTotal, while Case's LineTotal of 12,000
    /// differs from its 10,000 price, so the assertions show which value the sender uses.
    /// </summary>
    private static readonly OrderDto Order = new()
    {
        Id = 42,
        Status = "Pending",
        ShippingFee = 30_000m,
        Items =
        {
            new OrderItemDto { ProductName = "Phone", Price = 50_000m, Quantity = 3 },
            new OrderItemDto { ProductName = "Case", Price = 10_000m, Quantity = 1, LineTotal = 12_000m }
        }
    };

    [Fact]
    public async Task OrderConfirmation_reaches_customer_with_notification_bcc_and_totals()
    {
        using var app = EmailApp(true);
        await Sender(app).SendOrderConfirmationAsync("buyer@example.com", "Lan", Order);

        var sent = Assert.Single(_smtp.ReceivedEmail);
        // On the envelope, the customer is the recipient and the notification address is the blind
        // copy. The parsed To header must list only the customer.
        Assert.Equal(new[] { "buyer@example.com", "shop@example.com" }, sent.ToAddresses.Concat(sent.BccAddresses).Select(a => a.Address));
        var mime = Mime(sent);
        Assert.Equal("buyer@example.com", Assert.Single(mime.To.Mailboxes).Address);
        Assert.Contains("#42", mime.Subject);
        // Phone's line is computed as 3 × 50,000 = 150,000, and Case keeps its given 12,000. That
        // makes the subtotal 162,000, and adding the 30,000 fee gives 192,000.
        Assert.Contains($"SL 3, đơn giá {50_000m:N0} đ, thành tiền {150_000m:N0} đ", mime.TextBody);
        Assert.Contains($"Tạm tính: {162_000m:N0} đ", mime.TextBody);
        Assert.Contains($"Phí vận chuyển: {30_000m:N0} đ", mime.TextBody);
        Assert.Contains($"Tổng thanh toán: {192_000m:N0} đ", mime.TextBody);
    }

    [Fact]
    public async Task OrderConfirmation_without_customer_goes_to_notification_address_and_disabled_sends_nothing()
    {
        using (var app = EmailApp(true))
            await Sender(app).SendOrderConfirmationAsync(" ", "Lan", Order);
        var sent = Assert.Single(_smtp.ReceivedEmail);
        Assert.Equal("shop@example.com", Assert.Single(Mime(sent).To.Mailboxes).Address);
        Assert.Empty(sent.BccAddresses);

        // Cleared so that the disabled case below counts only its own messages.
        _smtp.ClearReceivedEmail();
        using var disabled = EmailApp(false);
        await Sender(disabled).SendOrderConfirmationAsync("buyer@example.com", "Lan", Order);
        var (ok, _) = await Sender(disabled).SendTestEmailAsync("buyer@example.com");
        Assert.False(ok);
        Assert.Equal(0, _smtp.ReceivedEmailCount);
    }

    [Fact]
    public async Task TestEmail_needs_user_and_password_then_is_delivered()
    {
        using (var app = EmailApp(true))
        {
            // With email enabled but no Email:User, the test message fails with a message naming
            // that setting, and nothing is sent.
            var (ok, message) = await Sender(app).SendTestEmailAsync("buyer@example.com");
            Assert.False(ok);
            Assert.Contains("Email:User", message);
        }
        Assert.Equal(0, _smtp.ReceivedEmailCount);

        using var withLogin = EmailApp(true, ("Email:User", "sender@example.com"), ("Email:Password", "app-password"));
        var (sentOk, _) = await Sender(withLogin).SendTestEmailAsync("buyer@example.com");
        Assert.True(sentOk);
        var mime = Mime(Assert.Single(_smtp.ReceivedEmail));
        Assert.Equal("buyer@example.com", Assert.Single(mime.To.Mailboxes).Address);
    }

    /// <summary>
    /// Wraps an identity in the minimal filter context that OnAuthorization needs.
    /// </summary>
    private static AuthorizationFilterContext FilterContext(ClaimsIdentity identity) => new(
        new ActionContext(new DefaultHttpContext { User = new ClaimsPrincipal(identity) }, new RouteData(), new ActionDescriptor()),
        new List<IFilterMetadata>());

    [Fact]
    public void RequireJwt_answers_401_unless_signed_in()
    {
        // An identity with no authentication type is not authenticated, so the filter sets a 401
        // JSON result.
        var anonymous = FilterContext(new ClaimsIdentity());
        new RequireJwtAttribute().OnAuthorization(anonymous);
        var result = Assert.IsType<JsonResult>(anonymous.Result);
        Assert.Equal(StatusCodes.Status401Unauthorized, result.StatusCode);
        Assert.Contains("JWT", result.Value!.ToString());

        // Giving the identity an authentication type makes it authenticated, and the filter leaves
        // Result null.
        var signedIn = FilterContext(new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, "5") }, "Bearer"));
        new RequireJwtAttribute().OnAuthorization(signedIn);
        Assert.Null(signedIn.Result);
    }

    /// <summary>
    /// Blank input, absolute URLs with no path, script schemes, protocol-relative forms, parent
    /// segments, URLs nested in the query, doubled backslashes and drive paths all fall back to
    /// Index.html. A relative path is trimmed and keeps its query, an absolute URL keeps only its
    /// path and query without the leading slash, and a single backslash becomes a slash.
    /// </summary>
    [Theory]
    [InlineData(null, "Index.html")]
    [InlineData("   ", "Index.html")]
    [InlineData(" account/orders?page=2 ", "account/orders?page=2")]
    [InlineData("https://evil.example.com/shop/cart?x=1", "shop/cart?x=1")]
    [InlineData("https://example.com/", "Index.html")]
    [InlineData("javascript:alert(1)", "Index.html")]
    [InlineData("//evil.example.com/a", "Index.html")]
    [InlineData("\\/evil.example.com:8080/a", "Index.html")]
    [InlineData("shop/../admin", "Index.html")]
    [InlineData("shop?next=http://evil.example.com", "Index.html")]
    [InlineData("shop\\\\server", "Index.html")]
    [InlineData("C:\\Windows", "Index.html")]
    [InlineData("shop\\cart", "shop/cart")]
    public void OAuthReturnUrl_Normalize_keeps_only_safe_relative_paths(string? raw, string expected)
        => Assert.Equal(expected, OAuthReturnUrlHelper.Normalize(raw));

    [Fact]
    public void OAuthReturnUrl_Normalize_rejects_too_long_and_uses_given_fallback()
    {
        // 512 characters is the longest input kept; 513 falls back, here to the given fallback.
        Assert.Equal("home", OAuthReturnUrlHelper.Normalize(new string('a', 513), "home"));
        Assert.Equal(new string('a', 512), OAuthReturnUrlHelper.Normalize(new string('a', 512)));
    }
}
