using System.Buffers.Text;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.FiscalHelper;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Decyzja o linku przy wysyłce mailem: link albo odłożenie maila do chwili, gdy link powstanie.</summary>
public sealed record EReceiptLinkMailDecision(bool IsDeferred, string? Link);

/// <summary>Wynik wysłania wizytówki sprzedawcy na serwer linków.</summary>
public sealed record EReceiptLinkBrandResult(bool WaitingForFirstReceipt, bool LogoDropped);

/// <summary>
/// Link do e-paragonu: zaszyfrowany e-paragon trafia na serwer linków, a kupujący dostaje link z
/// sekretem (serwer go nie zna). Stan linku siedzi w kolumnach Link* paragonu; nieudany zapis
/// ponawia <see cref="EReceiptLinkRetryService"/> według <see cref="NextRetryAt"/>.
/// </summary>
[LogSource("Link do e-paragonu")]
public sealed class EReceiptLinkService(
    IDbContextFactory<ApplicationDbContext> dbFactory,
    FiscalSettingsResolver settingsResolver,
    EReceiptLinkClient client,
    IEReceiptLinkEligibility eligibility,
    TimeProvider time,
    ILogger<EReceiptLinkService> log)
{
    /// <summary>Po tym czasie od pierwszego błędu przestajemy ponawiać.</summary>
    public static readonly TimeSpan RetryWindow = TimeSpan.FromHours(24);

    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5),
        TimeSpan.FromMinutes(15), TimeSpan.FromMinutes(30), TimeSpan.FromHours(1)
    ];

    /// <summary>Link działa: włączony w ustawieniach, dozwolony licencją i jest klucz licencji.</summary>
    public bool IsActive(FiscalUserSettings settings)
        => settings.EReceiptLinkEnabled && eligibility.EReceiptLinkAllowed && !string.IsNullOrWhiteSpace(settings.LicenseKey);

    /// <summary>
    /// Termin kolejnej próby po <paramref name="failures"/> nieudanych (1, 2, 5, 15, 30 min, potem co
    /// godzinę); null — minęła doba od pierwszego błędu, koniec prób.
    /// </summary>
    public static DateTime? NextRetryAt(int failures, DateTime firstFailedAt, DateTime now)
    {
        if (now - firstFailedAt >= RetryWindow)
            return null;
        var delay = RetryDelays[Math.Clamp(failures, 1, RetryDelays.Length) - 1];
        return now + delay;
    }

    /// <summary>Link kupującego; null, gdy e-paragonu nie ma jeszcze na serwerze albo link unieważniono.</summary>
    public string? GetLink(Receipt receipt)
    {
        if (receipt.LinkUploadedAt is null || receipt.LinkRevokedAt is not null
            || string.IsNullOrEmpty(receipt.LinkSecret) || string.IsNullOrEmpty(receipt.LinkObjectKey))
            return null;
        try
        {
            return EReceiptLinkCrypto.BuildLink(Base64Url.DecodeFromChars(receipt.LinkSecret),
                EReceiptLinkCrypto.RetentionFromObjectKey(receipt.LinkObjectKey) ?? EReceiptLinkCrypto.DefaultRetentionYears);
        }
        catch (Exception ex) when (ex is FormatException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>Stan linku dla API: Ready (z linkiem), Pending, Revoked, Failed albo null — bez linku.</summary>
    public (string? Status, string? Link) DescribeForApi(Receipt receipt)
    {
        if (receipt.LinkRevokedAt is not null)
            return ("Revoked", null);
        if (GetLink(receipt) is { } link)
            return ("Ready", link);
        if (receipt.LinkError is not null && receipt.LinkNextRetryAt is null)
            return ("Failed", null);
        if (receipt.LinkRequestedAt is not null || receipt.LinkNextRetryAt is not null)
            return ("Pending", null);
        return (null, null);
    }

    /// <summary>Paragon wydrukowany — link powstanie, gdy przyjdzie e-paragon.</summary>
    public async Task MarkRequestedAsync(string receiptId)
    {
        await using var db = await dbFactory.CreateDbContextAsync();
        var now = time.GetUtcNow().UtcDateTime;
        await db.Receipts
            .Where(r => r.ReceiptId == receiptId && r.LinkRequestedAt == null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LinkRequestedAt, now));
    }

    /// <summary>
    /// Tworzy link do e-paragonu (szyfruje i wysyła na serwer). Zwraca link albo null, gdy link jest
    /// wyłączony lub zapis się nie udał — wtedy ponowienie jest już zaplanowane.
    /// </summary>
    public async Task<string?> CreateInBackgroundAsync(FiscalUserSettings settings, Receipt receipt,
        string receiptJson, PrinterProtocol protocol, CancellationToken ct = default)
    {
        if (!IsActive(settings))
            return null;

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Receipts.FirstOrDefaultAsync(r => r.ReceiptId == receipt.ReceiptId, ct);
        if (row is null)
            return null;
        if (GetLink(row) is { } existing)
            return existing;

        var secret = string.IsNullOrEmpty(row.LinkSecret) ? EReceiptLinkCrypto.NewSecret() : Base64Url.DecodeFromChars(row.LinkSecret);
        var objectKey = row.LinkObjectKey ?? EReceiptLinkCrypto.ObjectKey(secret, EReceiptLinkCrypto.DefaultRetentionYears);

        if (string.IsNullOrEmpty(settings.EReceiptLinkBrandId))
        {
            try { await EnsureBrandCardCoreAsync(settings, receiptJson, protocol, ct); }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogWarning(ex, "Wizytówka sprzedawcy nie została wysłana — link powstanie bez niej.");
            }
            settings = settingsResolver.GetFiscalUserSettings();
        }

        var envelope = EReceiptLinkCrypto.BuildEnvelope(EReceiptLinkCrypto.SourceName(protocol), receiptJson,
            settings.EReceiptLinkBrandId, settings.EReceiptLinkBrandVersion, time.GetUtcNow());
        var body = EReceiptLinkCrypto.EncryptBody(secret, objectKey, envelope);

        row.LinkSecret = EReceiptLinkCrypto.Code(secret);
        row.LinkObjectKey = objectKey;
        row.LinkPendingFile = Convert.ToBase64String(body);
        await db.SaveChangesAsync(ct);

        return await UploadAsync(db, row, settings.LicenseKey, body, ct) ? GetLink(row) : null;
    }

    /// <summary>
    /// Link do maila. Gdy kupujący ma dostać sam link, a linku jeszcze nie ma — mail czeka na
    /// ponowienie zapisu (<see cref="IEReceiptLinkDeferredMail"/>).
    /// </summary>
    public async Task<EReceiptLinkMailDecision> CreateForMailAsync(FiscalUserSettings settings, Receipt receipt,
        string receiptJson, PrinterProtocol protocol, CancellationToken ct = default)
    {
        var link = await CreateInBackgroundAsync(settings, receipt, receiptJson, protocol, ct);
        if (link is not null || !IsActive(settings) || settings.EReceiptLinkDelivery != EReceiptLinkDelivery.LinkOnly)
            return new EReceiptLinkMailDecision(false, link);

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var waiting = await db.Receipts
            .Where(r => r.ReceiptId == receipt.ReceiptId && r.LinkNextRetryAt != null)
            .ExecuteUpdateAsync(s => s.SetProperty(r => r.LinkMailWaiting, true), ct);
        return new EReceiptLinkMailDecision(waiting > 0, null);
    }

    /// <summary>Ponowienie zapisu pliku linku (z kolumny LinkPendingFile).</summary>
    internal async Task<bool> RetryUploadAsync(string receiptId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Receipts.FirstOrDefaultAsync(r => r.ReceiptId == receiptId, ct);
        if (row?.LinkPendingFile is null)
            return false;
        var licenseKey = settingsResolver.GetLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return false;
        return await UploadAsync(db, row, licenseKey, Convert.FromBase64String(row.LinkPendingFile), ct);
    }

    private async Task<bool> UploadAsync(ApplicationDbContext db, Receipt row, string licenseKey, byte[] body, CancellationToken ct)
    {
        var now = time.GetUtcNow().UtcDateTime;
        try
        {
            var permit = await client.RequestPermitAsync(licenseKey, row.LinkObjectKey!, body.Length, ct);
            await client.UploadAsync(permit, body, ct);

            row.LinkUploadedAt = now;
            row.LinkPendingFile = null;
            row.LinkError = null;
            row.LinkNextRetryAt = null;
            row.LinkRetryCount = 0;
            row.LinkFirstFailedAt = null;
            // wpis linku do zamówienia w sklepie robi EReceiptLinkOmsWriter, gdy jest zaplanowany
            if (EReceiptLinkOmsWriter.IsConfigured(settingsResolver.GetFiscalUserSettings()) && row.LinkOmsWrittenAt is null)
                row.LinkOmsNextRetryAt ??= now;
            await db.SaveChangesAsync(CancellationToken.None);
            return true;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            var failures = row.LinkRetryCount + 1;
            var first = row.LinkFirstFailedAt ?? now;
            // odrzucenie przez serwer (4xx) nie zmieni się przy kolejnej próbie
            var next = ex is EReceiptLinkException { Failure: EReceiptLinkFailure.PermitRejected }
                ? null : NextRetryAt(failures, first, now);
            row.LinkError = ex.Message;
            row.LinkRetryCount = failures;
            row.LinkFirstFailedAt = first;
            row.LinkNextRetryAt = next;
            if (next is null)
                row.LinkPendingFile = null;
            await db.SaveChangesAsync(CancellationToken.None);

            if (next is null)
                log.LogError("{Order}|Link do e-paragonu nie powstał (prób: {Attempts}) — koniec prób. {Error}", row.OrderNumber, failures, ex.Message);
            else
                log.LogWarning("{Order}|Link do e-paragonu jeszcze nie powstał ({Error}) — ponowię {Next:u}.", row.OrderNumber, ex.Message, next);
            return false;
        }
    }

    /// <summary>
    /// Wysyła wizytówkę sprzedawcy (nazwa, kolor, logo), jeśli się zmieniła. Null — nie udało się jej
    /// teraz wysłać.
    /// </summary>
    public async Task<EReceiptLinkBrandResult?> EnsureBrandCardAsync(CancellationToken ct = default)
    {
        var settings = settingsResolver.GetFiscalUserSettings();
        if (!IsActive(settings))
            return null;

        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var last = await db.Receipts.AsNoTracking()
            .Where(r => r.PrinterEreceiptResponse != null)
            .OrderByDescending(r => r.FiscalizationDate)
            .Select(r => r.PrinterEreceiptResponse)
            .FirstOrDefaultAsync(ct);
        if (last is null)
            return new EReceiptLinkBrandResult(true, false);

        try
        {
            return await EnsureBrandCardCoreAsync(settings, last, null, ct);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogWarning(ex, "Wizytówka sprzedawcy nie została wysłana: {Message}", ex.Message);
            return null;
        }
    }

    private async Task<EReceiptLinkBrandResult> EnsureBrandCardCoreAsync(FiscalUserSettings settings, string printerJson,
        PrinterProtocol? protocol, CancellationToken ct)
    {
        var card = EReceiptLinkBrandCard.Build(settings, EReceiptLinkBrandCard.SellerNameFromPrinterJson(printerJson, protocol));
        if (card.Hash == settings.EReceiptLinkBrandHash && !string.IsNullOrEmpty(settings.EReceiptLinkBrandId))
            return new EReceiptLinkBrandResult(false, card.LogoDropped);

        var brandId = string.IsNullOrEmpty(settings.EReceiptLinkBrandId) ? Guid.NewGuid().ToString("N") : settings.EReceiptLinkBrandId;
        var version = settings.EReceiptLinkBrandVersion + 1;
        var permit = await client.RequestPermitAsync(settings.LicenseKey, $"b/{brandId}/{version}", card.Bytes.Length, ct);
        await client.UploadAsync(permit, card.Bytes, ct);
        await settingsResolver.SaveEReceiptLinkBrandStateAsync(brandId, version, card.Hash, ct);
        return new EReceiptLinkBrandResult(false, card.LogoDropped);
    }

    /// <summary>Unieważnia link: usuwa e-paragon z serwera linków i zapisuje datę unieważnienia.</summary>
    public async Task<EReceiptLinkRevokeOutcome> RevokeAsync(string receiptId, CancellationToken ct)
    {
        await using var db = await dbFactory.CreateDbContextAsync(ct);
        var row = await db.Receipts.FirstOrDefaultAsync(r => r.ReceiptId == receiptId, ct);
        if (row is null || string.IsNullOrEmpty(row.LinkObjectKey) || row.LinkUploadedAt is null)
            return EReceiptLinkRevokeOutcome.NoLink;
        if (row.LinkRevokedAt is not null)
            return EReceiptLinkRevokeOutcome.AlreadyRevoked;

        var licenseKey = settingsResolver.GetLicenseKey();
        if (string.IsNullOrWhiteSpace(licenseKey))
            return EReceiptLinkRevokeOutcome.NoLicenseKey;

        var result = await client.DeleteAsync(licenseKey, row.LinkObjectKey, ct);
        if (result == EReceiptLinkDeleteResult.Failed)
            return EReceiptLinkRevokeOutcome.Failed;
        if (result == EReceiptLinkDeleteResult.NotFound)
            return EReceiptLinkRevokeOutcome.NotFound;

        row.LinkRevokedAt = time.GetUtcNow().UtcDateTime;
        await db.SaveChangesAsync(CancellationToken.None);
        log.LogInformation("{Order}|Link do e-paragonu {ReceiptId} unieważniony.", row.OrderNumber, receiptId);
        return EReceiptLinkRevokeOutcome.Revoked;
    }
}
