/*
 * Sends plain-text UTF-8 order-confirmation and test emails over SMTP, using the EmailSettings
 * options. SendOrderConfirmationAsync reports nothing back: it logs and returns when mail is
 * disabled or has no recipient, and turns send errors into warnings. SendTestEmailAsync instead
 * returns an (Ok, Message) pair that describes the outcome. Both methods take their sender from
 * ResolveFromAddress and create a new SmtpClient for each message, and the confirmation text comes
 * from BuildBody.
 */
using System.Net;
using System.Net.Mail;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using ObsaDex.Application.Contracts.Orders;
using ObsaDex.Application.Contracts.Email;

namespace ObsaDex.Services;

public sealed class SmtpOrderEmailSender : IOrderEmailSender
{
    private readonly EmailSettings _opt;
    private readonly ILogger<SmtpOrderEmailSender> _logger;

    public SmtpOrderEmailSender(IOptions<EmailSettings> opt, ILogger<SmtpOrderEmailSender> logger)
    {
        _opt = opt.Value;
        _logger = logger;
    }

    public async Task SendOrderConfirmationAsync(
        string? toEmail,
        string customerName,
        OrderDto order,
        CancellationToken cancellationToken = default)
    {
        if (!_opt.Enabled)
        {
            _logger.LogInformation("Bỏ qua gửi mail xác nhận (Email:Enabled=false).");
            return;
        }

        var to = toEmail?.Trim();
        var notify = _opt.OrderNotificationEmail?.Trim();
        // Either the customer address or the configured notification address is enough to send,
        // and the message is skipped only when both are blank.
        if (string.IsNullOrWhiteSpace(to) && string.IsNullOrWhiteSpace(notify))
        {
            _logger.LogInformation("Bỏ qua gửi mail xác nhận (không có email khách và OrderNotificationEmail).");
            return;
        }

        try
        {
            var fromAddr = ResolveFromAddress();
            using var msg = new MailMessage
            {
                From = new MailAddress(fromAddr, _opt.FromName),
                Subject = $"[Sang Hà] Xác nhận đơn hàng #{order.Id}",
                Body = BuildBody(customerName, order),
                IsBodyHtml = false,
                BodyEncoding = System.Text.Encoding.UTF8
            };
            if (!string.IsNullOrWhiteSpace(to))
                msg.To.Add(to);
            // The notification address is copied by Bcc only when there is a customer To that is
            // not already that address, so the same mailbox never gets the message twice.
            if (!string.IsNullOrWhiteSpace(notify) && msg.To.Count > 0
                && !msg.To.Any(a => string.Equals(a.Address, notify, StringComparison.OrdinalIgnoreCase)))
            {
                msg.Bcc.Add(notify);
            }

            // With no customer address, the notification address becomes the only To. With two
            // different addresses, the customer is To and the notification is Bcc. When the two
            // are equal ignoring case, the customer alone is To.
            if (msg.To.Count == 0 && !string.IsNullOrWhiteSpace(notify))
                msg.To.Add(notify);

            // When no User is configured, the client sends the process's default network
            // credentials; otherwise it sends User and Password.
            using var client = new SmtpClient(_opt.SmtpHost, _opt.Port)
            {
                EnableSsl = _opt.UseSsl,
                Credentials = string.IsNullOrEmpty(_opt.User)
                    ? CredentialCache.DefaultNetworkCredentials
                    : new NetworkCredential(_opt.User, _opt.Password)
            };

            await client.SendMailAsync(msg, cancellationToken);
            _logger.LogInformation(
                "Đã gửi mail xác nhận đơn #{OrderId} (To: {To}, Bcc: {Bcc})",
                order.Id,
                string.Join(",", msg.To.Select(a => a.Address)),
                string.Join(",", msg.Bcc.Select(a => a.Address)));
        }
        catch (Exception ex)
        {
            // Every exception is caught and logged, so a mail problem never reaches the caller of
            // the confirmation.
            _logger.LogWarning(ex, "Gửi mail xác nhận đơn #{OrderId} thất bại.", order.Id);
        }
    }

    public async Task<(bool Ok, string Message)> SendTestEmailAsync(string toEmail, CancellationToken cancellationToken = default)
    {
        if (!_opt.Enabled)
            return (false, "Email chưa bật: đặt Email:Enabled = true trong appsettings (và User/Password Gmail nếu dùng SMTP Gmail).");

        var to = toEmail?.Trim();
        if (string.IsNullOrEmpty(to))
            return (false, "Thiếu địa chỉ email nhận.");

        // Unlike the confirmation path, the test always authenticates, so it refuses to run unless
        // both User and Password are set.
        if (string.IsNullOrWhiteSpace(_opt.User) || string.IsNullOrWhiteSpace(_opt.Password))
            return (false, "Chưa cấu hình Email:User và Email:Password (Gmail: mật khẩu ứng dụng).");

        try
        {
            var fromAddr = ResolveFromAddress();
            using var msg = new MailMessage
            {
                From = new MailAddress(fromAddr, _opt.FromName),
                Subject = "[Sang Hà] Thử gửi email",
                Body = "Đây là email thử từ ứng dụng Sang Hà. Nếu bạn nhận được, cấu hình SMTP đã hoạt động.",
                IsBodyHtml = false,
                BodyEncoding = System.Text.Encoding.UTF8
            };
            msg.To.Add(to);

            using var client = new SmtpClient(_opt.SmtpHost, _opt.Port)
            {
                EnableSsl = _opt.UseSsl,
                Credentials = new NetworkCredential(_opt.User, _opt.Password)
            };

            await client.SendMailAsync(msg, cancellationToken);
            _logger.LogInformation("Đã gửi mail thử tới {To}", to);
            return (true, "Đã gửi email thử. Kiểm tra hộp thư (và thư mục Spam).");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Gửi mail thử thất bại.");
            // The exception message is returned so the caller can show why sending failed.
            return (false, "Gửi thất bại: " + ex.Message);
        }
    }

    /// <summary>
    /// When User contains '@' and From is empty, contains "noreply@", ends in ".local" or has no
    /// '@', User is used. Otherwise a non-empty From wins, and User is the last resort, which may
    /// itself be empty.
    /// </summary>
    private string ResolveFromAddress()
    {
        var from = (_opt.From ?? "").Trim();
        var user = (_opt.User ?? "").Trim();
        if (!string.IsNullOrEmpty(user) && user.Contains('@', StringComparison.Ordinal))
        {
            if (string.IsNullOrEmpty(from)
                || from.Contains("noreply@", StringComparison.OrdinalIgnoreCase)
                || from.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
                || !from.Contains('@', StringComparison.Ordinal))
            {
                return user;
            }
        }

        if (!string.IsNullOrEmpty(from))
            return from;
        return user;
    }

    private static string BuildBody(string customerName, OrderDto order)
    {
        // Missing totals are derived. Subtotal is summed from each item's LineTotal, or from Price
        // times Quantity, and GrandTotal is subtotal plus shipping; all three are floored at 0.
        // For example, one item priced 10000 with quantity 2, no totals and shipping 15000 gives a
        // subtotal of 20000 and a grand total of 35000.
        var subtotal = Math.Max(0m, order.Subtotal ?? order.Items.Sum(i => i.LineTotal ?? (i.Price ?? 0m) * (i.Quantity ?? 0)));
        var shipping = Math.Max(0m, order.ShippingFee ?? 0m);
        var grand = Math.Max(0m, order.GrandTotal ?? (subtotal + shipping));

        var lines = new System.Text.StringBuilder();
        lines.AppendLine($"Xin chào {customerName ?? "quý khách"},");
        lines.AppendLine();
        lines.AppendLine($"Cảm ơn bạn đã đặt hàng tại Sang Hà. Mã đơn: #{order.Id}");
        lines.AppendLine($"Trạng thái: {order.Status}");
        lines.AppendLine();
        lines.AppendLine("Chi tiết sản phẩm:");
        foreach (var it in order.Items)
        {
            // Per-line values are floored at 0 the same way, and N0 prints whole numbers with the
            // current culture's group separators.
            var q = Math.Max(0, it.Quantity ?? 0);
            var up = Math.Max(0m, it.Price ?? 0m);
            var lt = Math.Max(0m, it.LineTotal ?? (up * q));
            lines.AppendLine($" - {it.ProductName}: SL {q}, đơn giá {up:N0} đ, thành tiền {lt:N0} đ");
        }
        lines.AppendLine();
        lines.AppendLine($"Tạm tính: {subtotal:N0} đ");
        lines.AppendLine($"Phí vận chuyển: {shipping:N0} đ");
        lines.AppendLine($"Tổng thanh toán: {grand:N0} đ");
        lines.AppendLine();
        lines.AppendLine("Trân trọng,");
        lines.AppendLine("Sang Hà");
        return lines.ToString();
    }
}
