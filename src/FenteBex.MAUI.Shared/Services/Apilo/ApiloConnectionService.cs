/*
 * Connects the program to an Apilo account and keeps FiscalUserSettings in step with the stored
 * connection. Both connect paths take the account URL from settings, check their inputs, confirm
 * the keys with the client's connection check, and only then call Finish, which saves the data,
 * sets the marker and clears the general issue. Disconnect and SyncMarker keep TokenAPI matching
 * whether the store holds data, and GetStatus reads the store for the settings panel.
 * RetryStoppedAsync lets a stopped receipt print again only after several guards pass, removing
 * the Apilo marker before it clears the stop in the database.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.ExternalApi.Factories;
using FenteBex.MAUI.Shared.ExternalApi.Implementations;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using CalmeZa.Shared.Apilo;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MidaDex;

namespace FenteBex.MAUI.Shared.Services.Apilo;

/// <summary>
/// Snapshot for the settings panel; GetStatus fills ValidTo with the refresh key expiry, or the
/// access key expiry when that is missing.
/// </summary>
public sealed record ApiloConnectionStatus(
    bool Connected,
    string AccountUrl,
    DateTimeOffset? ValidTo,
    bool CanRefresh,
    bool MarkBlocked,
    string? ClientId = null,
    string? KeyHint = null);

[LogSource("OMS: Apilo")]
public sealed class ApiloConnectionService(
    ApiloClient client,
    IApiloConnectionStore store,
    ApiloIssueBoard issues,
    DatabaseTools db,
    ApiServiceFactory? apis,
    TimeProvider time,
    ILogger<ApiloConnectionService> log)
{
    /// <summary>
    /// Written into settings.TokenAPI while a connection is stored; it is removed only when
    /// TokenAPI holds exactly this value, so any other value is left alone.
    /// </summary>
    public const string ConnectedMarker = "apilo-polaczone";

    /// <summary>
    /// On any failure the method returns false and accountUrl stays empty.
    /// </summary>
    public static bool TryNormalizeAccountUrl(string? value, out string accountUrl)
    {
        accountUrl = "";
        var candidate = (value ?? "").Trim();
        if (candidate.Length == 0)
            return false;
        if (!candidate.Contains("://", StringComparison.Ordinal))
            candidate = "https://" + candidate;
        // Also rejects addresses that carry user info, such as "user@host".
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps
            || uri.UserInfo.Length > 0
            || string.IsNullOrEmpty(uri.Host))
            return false;

        accountUrl = uri.GetLeftPart(UriPartial.Authority).ToLowerInvariant() + "/";
        return true;
    }

    public static string KeyHint(string? key)
    {
        var trimmed = (key ?? "").Trim();
        // A key shorter than 16 characters shows only the mask. A 20-character key ending in
        // "abc123" shows the mask followed by "abc123".
        return trimmed.Length < 16 ? "••••••" : "••••••" + trimmed[^6..];
    }

    /// <summary>Łączenie przez kod autoryzacji: kod wymieniony na klucze,
    /// sprawdzenie połączenia, potem zapis.</summary>
    public async Task<ApiloWhoAmI> ConnectWithCodeAsync(
        FiscalUserSettings settings, string clientId, string clientSecret, string code,
        CancellationToken ct = default)
    {
        var accountUrl = RequireAccount(settings);

        if (string.IsNullOrWhiteSpace(clientId) || clientId.Contains(':'))
            throw new ApiloException("Podaj poprawny Client ID.");
        if (string.IsNullOrWhiteSpace(clientSecret))
            throw new ApiloException("Podaj Client Secret.");
        if (string.IsNullOrWhiteSpace(code))
            throw new ApiloException("Podaj kod autoryzacji.");

        var data = await client.ExchangeCodeAsync(accountUrl, clientId.Trim(), clientSecret.Trim(),
            code.Trim(), ct).ConfigureAwait(false);
        var check = await client.CheckConnectionAsync(data, ct).ConfigureAwait(false);
        // An expiry returned by the code exchange wins, and the check's ValidTo only fills the
        // gap. This is the reverse of the token path.
        data.AccessTokenExpiresAt ??= check.ValidTo;

        // Reached only if the exchange and the check both succeed; an exception from either leaves
        // the store and settings untouched.
        Finish(settings, data);
        return check;
    }

    /// <summary>Łączenie wklejonymi kluczami dostępu i odświeżania. Termin
    /// wygaśnięcia z odpowiedzi serwera, a gdy jej brak — odczytany z klucza.</summary>
    public async Task<ApiloWhoAmI> ConnectWithTokensAsync(
        FiscalUserSettings settings, string? clientId, string? clientSecret,
        string accessToken, string refreshToken, CancellationToken ct = default)
    {
        var accountUrl = RequireAccount(settings);

        if (string.IsNullOrWhiteSpace(accessToken))
            throw new ApiloException("Wklej klucz dostępu.");
        if (string.IsNullOrWhiteSpace(refreshToken))
            throw new ApiloException("Wklej klucz odświeżania.");
        // The client ID is optional here and is rejected only when it contains a colon; a null ID
        // or secret is saved as an empty string.
        if (clientId?.Contains(':') == true)
            throw new ApiloException("Podaj poprawny Client ID.");

        var data = new ApiloConnectionData
        {
            AccountUrl = accountUrl,
            ClientId = clientId?.Trim() ?? "",
            ClientSecret = clientSecret?.Trim() ?? "",
            AccessToken = accessToken.Trim(),
            RefreshToken = refreshToken.Trim(),
            AccessTokenExpiresAt = ApiloDates.JwtExpiry(accessToken.Trim()),
            RefreshTokenExpiresAt = ApiloDates.JwtExpiry(refreshToken.Trim())
        };

        var check = await client.CheckConnectionAsync(data, ct).ConfigureAwait(false);
        // Here the server's ValidTo takes precedence over the expiry read from the key.
        data.AccessTokenExpiresAt = check.ValidTo ?? data.AccessTokenExpiresAt;

        Finish(settings, data);
        return check;
    }

    public void Disconnect(FiscalUserSettings settings)
    {
        // The account is remembered before clearing so GetStatus and Finish can still see it after
        // disconnecting.
        var existing = store.Load();
        if (existing is not null)
            store.RememberLastAccount(existing.AccountUrl);
        store.Clear();
        if (settings.TokenAPI == ConnectedMarker)
            settings.TokenAPI = "";
        issues.SetGeneral(null);
    }

    /// <summary>Bieżące połączenie jako marker w ustawieniach. Poza trybem
    /// importu zamówień marker jest zdejmowany.</summary>
    public void SyncMarker(FiscalUserSettings settings)
    {
        if (settings.ApplicationType != ApplicationType.Apilo)
        {
            if (settings.TokenAPI == ConnectedMarker)
                settings.TokenAPI = "";
            return;
        }

        // In Apilo mode the marker simply mirrors whether the store holds connection data.
        settings.TokenAPI = store.Load() is null ? "" : ConnectedMarker;
    }

    /// <summary>Stan zapisanego połączenia z Apilo (do panelu ustawień).</summary>
    public ApiloConnectionStatus GetStatus()
    {
        var data = store.Load();
        if (data is null)
            return new ApiloConnectionStatus(false, store.LastAccountUrl ?? "", null, false, false);

        // Połączenie trwa tak długo, jak da się odświeżyć klucz dostępu.
        var now = time.GetUtcNow();
        // A missing refresh expiry counts as still valid, so a stored refresh key with no known
        // expiry gives CanRefresh true.
        var canRefresh = !string.IsNullOrEmpty(data.RefreshToken)
            && (data.RefreshTokenExpiresAt is null || data.RefreshTokenExpiresAt > now);
        return new ApiloConnectionStatus(true, data.AccountUrl,
            data.RefreshTokenExpiresAt ?? data.AccessTokenExpiresAt, canRefresh,
            data.MarkBlockedAt is not null, data.ClientId, KeyHint(data.AccessToken));
    }

    /// <summary>
    /// Returns at most 100 stopped receipts.
    /// </summary>
    internal Task<List<Receipt>> GetStoppedAsync(CancellationToken ct = default) =>
        db.GetApiloStoppedReceipts(100, ct);

    /// <summary>Ponownie dopuszcza do druku zatrzymany dokument. Najpierw
    /// zdejmowany jest znacznik w Apilo, dopiero potem zatrzymanie w bazie.
    /// Zwraca komunikat dla użytkownika albo null, gdy się udało.</summary>
    public async Task<string?> RetryStoppedAsync(string receiptId,
        CancellationToken ct = default)
    {
        var receipt = await db.GetReceiptWithProducts(receiptId).ConfigureAwait(false);
        // Covers both a receipt that no longer exists and one whose stop was already cleared.
        if (receipt?.ApiloErrorStopAt is null)
            return "Tego dokumentu nie ma już na liście zatrzymanych.";
        if (receipt.FiscalId is not null)
            return "Ten paragon ma już numer " + receipt.FiscalId + " — nie wolno drukować go ponownie.";
        if (receipt.OutcomeUnknownMarkPendingAt is not null)
            return "Program wciąż oznacza ten dokument po nieznanym wyniku druku. Spróbuj za chwilę.";
        // Any of these three timestamps being set blocks the retry, matching the message that the
        // receipt was already issued on the printer.
        if (receipt.ElzabNextRetryAt is not null || receipt.ElzabExpiredAt is not null
            || receipt.ElzabJwsSkippedAt is not null)
            return "Ten paragon został już wystawiony na drukarce — nie wolno drukować go ponownie.";

        try
        {
            // A missing factory or a service of another type throws an ApiloException, which the
            // catch below turns into a user message.
            if (apis?.GetApiService(ApplicationType.Apilo) is not ApiloOMSApi oms)
                throw new ApiloException("Program nie jest połączony z Apilo.");
            // If removing the marker fails, the database stop stays in place. Only ApiloException
            // is caught, so other errors propagate to the caller.
            await oms.RemoveMarkerAsync(receiptId, ct).ConfigureAwait(false);
        }
        catch (ApiloException ex)
        {
            return "Nie udało się przygotować ponownego druku: " + ex.Message;
        }

        // Uses CancellationToken.None so that, once the marker is gone, cancellation cannot leave
        // the database stop set.
        await db.ClearApiloErrorStop(receiptId, CancellationToken.None).ConfigureAwait(false);
        log.LogWarning("{Order}|Dokument Apilo {Id} wraca do druku na polecenie użytkownika.",
            receipt.OrderNumber, receiptId);
        return null;
    }

    private static string RequireAccount(FiscalUserSettings settings)
    {
        if (!TryNormalizeAccountUrl(settings.ApiBaseUrl, out var accountUrl))
            throw new ApiloException("Podaj adres panelu Apilo, np. https://twojanazwa.apilo.com.");
        return accountUrl;
    }

    private void Finish(FiscalUserSettings settings, ApiloConnectionData data)
    {
        // Data startu pobierania: ustawiana przy pierwszym połączeniu
        // i przy zmianie konta.
        var existing = store.Load()?.AccountUrl ?? store.LastAccountUrl;
        if (settings.ApiloStartDate is null || existing is null || existing != data.AccountUrl)
            settings.ApiloStartDate = time.GetUtcNow().UtcDateTime;

        // A new connection clears the blocked state, so GetStatus reports MarkBlocked as false.
        data.MarkBlockedAt = null;
        store.Save(data);
        settings.ApiBaseUrl = data.AccountUrl;
        settings.TokenAPI = ConnectedMarker;
        issues.SetGeneral(null);
        log.LogInformation("Połączono program z kontem Apilo {Account}.", data.AccountUrl);
    }
}
