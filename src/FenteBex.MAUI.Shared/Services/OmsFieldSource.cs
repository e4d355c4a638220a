/*
 * Reads and creates OMS order fields for e-receipt roles, and reads Sellasist receipt series. Each
 * public method branches on the settings' ApplicationType (Sellasist or Baselinker) and builds a
 * fresh client through the Sellasist or Base helper. It then calls SetApiDetails before any
 * request. The nested client subclasses report each throttled request to the optional shared rate
 * limiter. Fields read from either OMS become OmsFieldDefinition records, and Matches decides
 * whether a field's type can hold what a role needs.
 */
using FenteBex.Printers;
using CalmeZa.Shared.Baselinker;
using CalmeZa.Shared.Baselinker.Models;
using CalmeZa.Shared.Sellasist;
using CalmeZa.Shared.Sellasist.Models;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Matches by role: Visualisation takes saledocument or file, and Link and Error take text. Every
/// other role, such as TechnicalFile, takes file, or files whose FileType is null, empty or
/// "document". For example, files with FileType "image" does not match TechnicalFile.
/// </summary>
public sealed record OmsFieldDefinition(
    int Id,
    string Name,
    string Type,
    string? FileType = null)
{
    /// <summary>Pole pasuje do roli, jeśli OMS przechowuje w nim obiekt wymagany od kuponu.</summary>
    public bool Matches(EReceiptFieldRole role) => role switch
    {
        EReceiptFieldRole.Visualisation => Type == "saledocument" || Type == "file",
        EReceiptFieldRole.Link or EReceiptFieldRole.Error =>
            Type == "text",
        _ => Type == "file" || (Type == "files"
                                 && (string.IsNullOrEmpty(FileType)
                                     || FileType == "document"))
    };
}
public sealed record OmsFieldRequest(
    EReceiptFieldRole Role,
    string Name,
    int ExistingId = 0);

public sealed record OmsFieldResult(
    EReceiptFieldRole Role,
    string Name,
    int? FieldId,
    string Message,
    bool Created = false,
    bool Cleared = false,
    bool Error = false);

public sealed record OmsFieldPreparation(
    IReadOnlyList<OmsFieldResult> Results,
    IReadOnlyList<OmsFieldDefinition> Fields);

public interface IOmsFieldSource
{
    Task<IReadOnlyList<OmsFieldDefinition>> ReadAsync(
        FiscalUserSettings settings,
        CancellationToken ct);

    /// <summary>
    /// Returns the id the OMS assigns to the newly created field.
    /// </summary>
    Task<int> CreateAsync(
        FiscalUserSettings settings,
        string name,
        EReceiptFieldRole role,
        CancellationToken ct);
    /// <summary>Wartości .Series dostępne w koncie; null bez właściwego adaptera.</summary>
    Task<IReadOnlyCollection<long>?> ReadReceiptSeriesAsync(
        FiscalUserSettings settings,
        CancellationToken ct) => Task.FromResult<IReadOnlyCollection<long>?>(null);
}

public sealed class OmsFieldSource(
    ILoggerFactory logs,
    PosOmsRateLimiter? requestLimiter = null) : IOmsFieldSource
{
    /// <summary>
    /// A new client is built per call. EnsureConfigured runs first so the shared limiter knows
    /// these settings before the client uses it. A null limiter disables pooling.
    /// </summary>
    private SellasistClient Sellasist(FiscalUserSettings settings)
    {
        requestLimiter?.EnsureConfigured(settings);
        return new SellasistClient(logs.CreateLogger<SellasistApi>(), requestLimiter, settings);
    }
    private BaseClient Base(FiscalUserSettings settings)
    {
        requestLimiter?.EnsureConfigured(settings);
        return new BaseClient(logs.CreateLogger<BaselinkerApi>(), requestLimiter, settings);
    }

    public async Task<IReadOnlyList<OmsFieldDefinition>> ReadAsync(
        FiscalUserSettings s,
        CancellationToken ct)
    {
        if (s.ApplicationType == ApplicationType.Sellasist)
        {
            using var client = Sellasist(s);
            // API details must be set before the request, since the client is freshly constructed.
            client.SetApiDetails(
                s.TokenAPI,
                s.ApiLimitPerMinute,
                "EParagon",
                s.ApiBaseUrl);

            return (await client.GetOrderFieldsForConfiguration(ct))
                .Select(f => new OmsFieldDefinition(f.Id, f.Name, f.Type, f.FileType))
                .ToArray();
        }

        if (s.ApplicationType == ApplicationType.Baselinker)
        {
            using var client = Base(s);
            client.SetApiDetails(
                s.TokenAPI,
                s.ApiLimitPerMinute,
                "EParagon",
                s.ApiBaseUrl);

            // The checked cast throws OverflowException for an extra-field id beyond int range
            // instead of wrapping. No FileType is passed, so Matches treats a Base "files" field
            // as document-capable.
            return (await client.GetOrderExtraFieldsForConfiguration(ct))
                .Select(f => new OmsFieldDefinition(
                    checked((int)f.ExtraFieldId),
                    f.Name,
                    f.EditorType))
                .ToArray();
        }

        // Any other application type has no field source.
        throw new InvalidOperationException(
            "Pola e-paragonu są dostępne dla Sellasist i Base.");
    }

    public async Task<IReadOnlyCollection<long>?> ReadReceiptSeriesAsync(
        FiscalUserSettings s,
        CancellationToken ct)
    {
        // Non-Sellasist accounts get null, the same as the interface's default implementation.
        if (s.ApplicationType != ApplicationType.Sellasist) return null;
        using var client = Sellasist(s);
        client.SetApiDetails(
            s.TokenAPI,
            s.ApiLimitPerMinute,
            "EParagon",
            s.ApiBaseUrl);
        return await client
            .GetReceiptSeriesForConfiguration(ct);
    }
    
    public async Task<int> CreateAsync(
        FiscalUserSettings s,
        string name,
        EReceiptFieldRole role,
        CancellationToken ct)
    {
        // Baselinker fields can only be read here, never created.
        if (s.ApplicationType != ApplicationType.Sellasist)
            throw new InvalidOperationException("Pola Base utwórz w panelu Base.");

        using var client = Sellasist(s);
        client.SetApiDetails(
            s.TokenAPI,
            s.ApiLimitPerMinute,
            "EParagon",
            s.ApiBaseUrl);

        // The mapping mirrors Matches: Visualisation gets saledocument, TechnicalFile gets files,
        // and Link, Error and any other role get text.
        string type = role switch
        {
            EReceiptFieldRole.Visualisation => "saledocument",
            EReceiptFieldRole.TechnicalFile => "files",
            _ => "text"
        };

        return await client.CreateOrderField(name, type, ct);
    }

    private sealed class SellasistClient(
        ILogger<SellasistApi> logger,
        PosOmsRateLimiter? pool,
        FiscalUserSettings settings) : SellasistApi(logger)
    {
        /// <summary>
        /// The request is recorded in the shared pool only after the base throttle wait completes.
        /// </summary>
        protected override async Task ThrotleRequest(CancellationToken ct = default)
        {
            await base.ThrotleRequest(ct).ConfigureAwait(false);
            pool?.RecordReceipt(settings);
        }
    }

    private sealed class BaseClient(
        ILogger<BaselinkerApi> logger,
        PosOmsRateLimiter? pool,
        FiscalUserSettings settings) : BaselinkerApi(logger)
    {
        /// <summary>
        /// The Baselinker throttle hook takes no cancellation token, so this wait cannot be
        /// cancelled.
        /// </summary>
        protected override async Task ThrotleRequest()
        {
            await base.ThrotleRequest().ConfigureAwait(false);
            pool?.RecordReceipt(settings);
        }
    }
}
