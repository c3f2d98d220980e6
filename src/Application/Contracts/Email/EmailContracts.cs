/*
 * Configuration and contract for order email: EmailSettings is bound from the Email configuration
 * section, and IOrderEmailSender sends order confirmations and a test message.
 */
using ObsaDex.Application.Contracts.Orders;

namespace ObsaDex.Application.Contracts.Email;

public class EmailSettings
{
    public bool Enabled { get; set; }
    public string SmtpHost { get; set; } = "";
    public int Port { get; set; }
    public bool UseSsl { get; set; }
    public string? User { get; set; }
    public string? Password { get; set; }
    public string? From { get; set; }
    public string? FromName { get; set; }
    public string? OrderNotificationEmail { get; set; }
}

public interface IOrderEmailSender
{
    /// <summary>
    /// The tests show that a blank toEmail sends only to OrderNotificationEmail, while a real
    /// address gets that one as blind copy.
    /// </summary>
    Task SendOrderConfirmationAsync(string? toEmail, string customerName, OrderDto order, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reports failure as Ok false with a message instead of throwing.
    /// </summary>
    Task<(bool Ok, string Message)> SendTestEmailAsync(string toEmail, CancellationToken cancellationToken = default);
}
