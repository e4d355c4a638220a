/*
 * Builds receipt emails from templates in the settings and sends them over SMTP with MailKit.
 * SendReceiptEmailAsync checks the SMTP host, then BuildReceiptMessage fills the subject and body
 * templates. If a link is given, it adds an HTML version with a button and may drop the PDF
 * attachments. SendAsync then opens a new connection per message, authenticates when a user is
 * set, sends and disconnects. SendTestEmailAsync reuses BuildMessage and SendAsync with a fixed
 * plain-text body.
 */
using FenteBex.Printers;
using System.Net;
using MidaDex;
using Microsoft.Extensions.Logging;
using MailKit.Net.Smtp;
using MailKit.Security;
using MimeKit;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Wysylka e-paragonu mailem (MailKit). Tekst wiadomosci pochodzi z szablonu w ustawieniach
/// (placeholdery: {OrderNumber} {ReceiptId} {FiscalId} {DateAdd}); zalaczniki: PDF paragonu
/// i PDF e-paragonu.
/// </summary>
[LogSource("Wysyłka maili")]
public class EmailSenderService
{
    private readonly ILogger<EmailSenderService> _log;

    public EmailSenderService(ILogger<EmailSenderService> log)
    {
        _log = log;
    }

    /// <summary>
    /// Virtual, so it can be overridden. The host is checked here before building, while recipient
    /// and sender checks happen inside BuildReceiptMessage.
    /// </summary>
    public virtual async Task SendReceiptEmailAsync(
        FiscalUserSettings settings,
        string recipientEmail,
        string orderNumber,
        string receiptId,
        string fiscalId,
        DateTime dateAdd,
        string paragonPdfBase64,
        string jwsPdfBase64,
        string? receiptLink = null,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(settings.EmailSmtpHost))
            throw new InvalidOperationException("Brak konfiguracji SMTP (host).");

        var msg = BuildReceiptMessage(settings, recipientEmail, orderNumber, receiptId, fiscalId, dateAdd,
            paragonPdfBase64, jwsPdfBase64, receiptLink);
        _log.LogInformation("Wysylam eParagon na {To} (zamowienie {Order}, paragon {ReceiptId}, fiscal {FiscalId})",
            recipientEmail, orderNumber, receiptId, fiscalId);
        await SendAsync(settings, msg, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Buduje wiadomość (header + body + załączniki PDF). Bez wysyłki.
    /// </summary>
    internal static MimeMessage BuildReceiptMessage(
        FiscalUserSettings settings,
        string recipientEmail,
        string orderNumber,
        string receiptId,
        string fiscalId,
        DateTime dateAdd,
        string paragonPdfBase64,
        string jwsPdfBase64,
        string? receiptLink = null)
    {
        if (string.IsNullOrWhiteSpace(recipientEmail))
            throw new InvalidOperationException("Brak adresu email odbiorcy (BuyerEmail).");
        if (string.IsNullOrWhiteSpace(settings.EmailFromAddress))
            throw new InvalidOperationException("Brak adresu nadawcy (EmailFromAddress).");

        // Subject and body are filled independently; a null or empty template yields an empty
        // string.
        var subject = ApplyTemplate(settings.EmailSubjectTemplate, orderNumber, receiptId, fiscalId, dateAdd);
        var bodyTemplate = ApplyTemplate(settings.EmailBodyTemplate, orderNumber, receiptId, fiscalId, dateAdd);

        var msg = BuildMessage(settings, recipientEmail, subject);
        var builder = new BodyBuilder { TextBody = bodyTemplate };

        var includePdfs = true;
        // Without a link, the message has only the text body plus whichever PDFs are non-empty.
        if (!string.IsNullOrEmpty(receiptLink))
        {
            // Wariant „link w treści": domyślny szablon zastępowany tekstem odsyłającym do linku.
            if (settings.EReceiptLinkDelivery == EReceiptLinkDelivery.LinkOnly
                && FiscalUserSettings.IsDefaultEmailBodyTemplate(settings.EmailBodyTemplate))
            {
                // The replacement applies only when delivery is LinkOnly and the stored body is
                // still the default template, so a customised body is kept. Here the placeholders
                // are filled from scratch.
                bodyTemplate = ApplyTemplate(
                    "Dzień dobry,\n\n" +
                    "Twój e-paragon fiskalny do zamówienia {OrderNumber} jest pod linkiem poniżej. " +
                    "Na stronie zobaczysz paragon i możesz zapisać oryginalny plik e-paragonu.\n\n" +
                    "Pozdrawiamy.",
                    orderNumber, receiptId, fiscalId, dateAdd);
            }

            // Link w wersji tekstowej oraz w HTML jako klikalny przycisk.
            builder.TextBody = bodyTemplate + "\n\nZobacz e-paragon: " + receiptLink + "\n";
            builder.HtmlBody = BuildLinkHtml(bodyTemplate, receiptLink!, "#009244");

            // LinkOnly: bez załączników PDF; pozostałe warianty: załączniki niezależnie od linku.
            includePdfs = settings.EReceiptLinkDelivery != EReceiptLinkDelivery.LinkOnly;
        }

        // An empty string skips the attachment, and invalid Base64 makes Convert throw
        // FormatException. For order A12 and receipt 77, the name becomes paragon-A12-77.pdf.
        if (includePdfs && !string.IsNullOrEmpty(paragonPdfBase64))
            builder.Attachments.Add(
                $"paragon-{orderNumber}-{receiptId}.pdf",
                Convert.FromBase64String(paragonPdfBase64),
                new ContentType("application", "pdf"));

        if (includePdfs && !string.IsNullOrEmpty(jwsPdfBase64))
            builder.Attachments.Add(
                $"jws-{orderNumber}-{receiptId}.pdf",
                Convert.FromBase64String(jwsPdfBase64),
                new ContentType("application", "pdf"));

        // With HtmlBody set, BodyBuilder produces text and HTML alternatives, wrapped together
        // with any attachments.
        msg.Body = builder.ToMessageBody();
        return msg;
    }

    /// <summary>HTML: treść, przycisk z linkiem i link tekstowy jako zapas.</summary>
    internal static string BuildLinkHtml(string body, string link, string color)
    {
        // Encoding keeps characters such as < and & from breaking the markup. CRLF is normalised
        // first so each line break becomes exactly one br, for example "a\r\nb" becomes
        // "a<br>\nb".
        var bodyHtml = WebUtility.HtmlEncode(body ?? "")
            .Replace("\r\n", "\n").Replace("\n", "<br>\n");
        var url = WebUtility.HtmlEncode(link);
        return
            "<!DOCTYPE html>\n<html lang=\"pl\"><head><meta charset=\"utf-8\"></head>\n" +
            "<body style=\"margin:0;padding:24px;font-family:Arial,Helvetica,sans-serif;font-size:15px;line-height:1.5;color:#111317;\">\n" +
            "<div>" + bodyHtml + "</div>\n" +
            $"<p style=\"margin:28px 0;\"><a href=\"{url}\" style=\"display:inline-block;padding:14px 28px;" +
            $"background:{color};color:#ffffff;text-decoration:none;border-radius:6px;font-weight:bold;" +
            "font-size:16px;\">Zobacz e-paragon</a></p>\n" +
            "<p style=\"margin:0;font-size:13px;color:#4a6a6e;\">Jeśli przycisk nie działa, skopiuj link do przeglądarki:<br>\n" +
            $"<a href=\"{url}\" style=\"color:#1e4c53;word-break:break-all;\">{url}</a></p>\n" +
            "</body></html>";
    }

    /// <summary>
    /// Checks run in this order: recipient, host, then sender address. The body shows local time
    /// and the configured port as stored, even when it is 0.
    /// </summary>
    public async Task SendTestEmailAsync(FiscalUserSettings settings, string recipientEmail,
        CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(recipientEmail))
            throw new InvalidOperationException("Podaj adres email do testu.");
        if (string.IsNullOrWhiteSpace(settings.EmailSmtpHost))
            throw new InvalidOperationException("Brak konfiguracji SMTP (host).");
        if (string.IsNullOrWhiteSpace(settings.EmailFromAddress))
            throw new InvalidOperationException("Brak adresu nadawcy (EmailFromAddress).");

        var body = $"To jest mail testowy z aplikacji eParagon.\n" +
                   $"Wysłano: {DateTime.Now:yyyy-MM-dd HH:mm:ss}\n" +
                   $"Host: {settings.EmailSmtpHost}:{settings.EmailSmtpPort}";
        var msg = BuildMessage(settings, recipientEmail, "eParagon — test SMTP");
        msg.Body = new TextPart("plain") { Text = body };

        await SendAsync(settings, msg, ct).ConfigureAwait(false);
    }

    // ---- Sending ----

    private static MimeMessage BuildMessage(FiscalUserSettings settings, string recipientEmail, string subject)
    {
        // A blank display name falls back to the sender address itself.
        var fromName = string.IsNullOrWhiteSpace(settings.EmailFromName)
            ? settings.EmailFromAddress
            : settings.EmailFromName;

        var msg = new MimeMessage { Subject = subject };
        msg.From.Add(new MailboxAddress(fromName, settings.EmailFromAddress));
        // Parse throws on a malformed recipient address, so the message is never built for it.
        msg.To.Add(MailboxAddress.Parse(recipientEmail));
        return msg;
    }

    private async Task SendAsync(FiscalUserSettings settings, MimeMessage msg, CancellationToken ct)
    {
        // A port of zero or less falls back to 587.
        var port = settings.EmailSmtpPort > 0 ? settings.EmailSmtpPort : 587;
        var secure = ResolveSecureOptions(settings.EmailSmtpUseSsl, port);

        using var client = new SmtpClient();
        // The timeout is in milliseconds, so 30 seconds per operation.
        client.Timeout = 30_000;

        await client.ConnectAsync(settings.EmailSmtpHost!, port, secure, ct).ConfigureAwait(false);

        // Authentication is attempted only when a user name is set.
        if (!string.IsNullOrEmpty(settings.EmailSmtpUser))
        {
            await client.AuthenticateAsync(settings.EmailSmtpUser, settings.EmailSmtpPassword, ct).ConfigureAwait(false);
        }

        await client.SendAsync(msg, ct).ConfigureAwait(false);
        // Passing true sends QUIT before closing; the using statement still disposes the client if
        // any earlier step throws.
        await client.DisconnectAsync(true, ct).ConfigureAwait(false);
    }

    private static SecureSocketOptions ResolveSecureOptions(bool useSsl, int port)
    {
        // With SSL off, the connection is plain even on port 465. With SSL on, port 465 uses
        // implicit TLS, and any other port, for example 587, uses STARTTLS.
        if (!useSsl) return SecureSocketOptions.None;
        return port switch
        {
            465 => SecureSocketOptions.SslOnConnect,
            _ => SecureSocketOptions.StartTls,
        };
    }

    private static string ApplyTemplate(string? template, string orderNumber, string receiptId, string fiscalId, DateTime dateAdd)
    {
        // Null values become empty text, and the date is formatted to the minute in 24-hour form
        // without seconds.
        if (string.IsNullOrEmpty(template)) return "";
        return template
            .Replace("{OrderNumber}", orderNumber ?? "")
            .Replace("{ReceiptId}", receiptId ?? "")
            .Replace("{FiscalId}", fiscalId ?? "")
            .Replace("{DateAdd}", dateAdd.ToString("yyyy-MM-dd HH:mm"));
    }
}
