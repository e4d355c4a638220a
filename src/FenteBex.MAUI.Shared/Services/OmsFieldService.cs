using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Pola zamówienia w platformie sprzedażowej na e-paragon (PDF, plik techniczny, link, błąd):
/// odczyt, dobranie lub utworzenie pól i przypisanie ich do ustawień.
/// </summary>
public sealed class OmsFieldService(IOmsFieldSource source)
{
    /// <summary>Pola e-paragonu obsługują Sellasist i BaseLinker.</summary>
    public static bool Supports(ApplicationType type) => type is ApplicationType.Sellasist or ApplicationType.Baselinker;

    /// <summary>Numer pola przypisanego do roli w ustawieniach (0 — brak).</summary>
    public static int GetId(FiscalUserSettings settings, EReceiptFieldRole role) => role switch
    {
        EReceiptFieldRole.Visualisation => settings.FileExtraFieldIdForVisualisation,
        EReceiptFieldRole.TechnicalFile => settings.FileExtraFieldIdForJSON,
        EReceiptFieldRole.Link => settings.EReceiptLinkOmsFieldId,
        EReceiptFieldRole.Error => settings.ErrorTextFieldId,
        _ => 0
    };

    /// <summary>Zapisuje w ustawieniach pole z wyniku: przypisane albo wyczyszczone.</summary>
    public static void Assign(FiscalUserSettings settings, OmsFieldResult result)
    {
        // A result with no positive field id that is not marked Cleared leaves the settings
        // unchanged, so an error result never wipes an existing assignment.
        if (result.FieldId is not > 0 && !result.Cleared)
            return;

        // A cleared result stores 0, the same "no field" value that GetId returns for an unknown
        // role.
        var id = result.FieldId ?? 0;
        // Roles outside these four cases change nothing.
        switch (result.Role)
        {
            case EReceiptFieldRole.Visualisation: settings.FileExtraFieldIdForVisualisation = id; break;
            case EReceiptFieldRole.TechnicalFile: settings.FileExtraFieldIdForJSON = id; break;
            case EReceiptFieldRole.Link: settings.EReceiptLinkOmsFieldId = id; break;
            case EReceiptFieldRole.Error: settings.ErrorTextFieldId = id; break;
        }
    }

    public static string DefaultName(EReceiptFieldRole role) => role switch
    {
        EReceiptFieldRole.Visualisation => "E-paragon PDF",
        EReceiptFieldRole.TechnicalFile => "Plik techniczny e-paragonu",
        EReceiptFieldRole.Link => "Link do e-paragonu",
        _ => "Błąd e-paragonu"
    };

    /// <summary>Nazwy pól porównujemy bez wielkości liter i spacji na brzegach.</summary>
    public static bool SameName(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Link and Error need text fields; the other roles need file fields.
    /// </summary>
    public static string WrongType(EReceiptFieldRole role) => role is EReceiptFieldRole.Link or EReceiptFieldRole.Error
        ? "To pole nie jest polem tekstowym. Wybierz pole tekstowe."
        : "To pole nie przyjmuje pliku PDF. Wybierz pole na plik.";

    public Task<IReadOnlyList<OmsFieldDefinition>> ReadAsync(FiscalUserSettings settings, CancellationToken ct = default)
        => source.ReadAsync(settings, ct);

    public Task<IReadOnlyCollection<long>?> ReadReceiptSeriesAsync(FiscalUserSettings settings, CancellationToken ct = default)
        => source.ReadReceiptSeriesAsync(settings, ct);

    /// <summary>
    /// Dobiera pole do każdej roli: wskazane albo o tej samej nazwie; gdy go nie ma, a
    /// <paramref name="create"/> — tworzy je w sklepie.
    /// </summary>
    public async Task<OmsFieldPreparation> PrepareAsync(FiscalUserSettings settings,
        IReadOnlyList<OmsFieldRequest> requests, bool create, CancellationToken ct = default)
    {
        var fields = await source.ReadAsync(settings, ct);
        var results = new List<OmsFieldResult>();
        var created = false;

        foreach (var request in requests)
        {
            // An explicitly chosen id wins even when its type does not fit the role, which gives a
            // wrong-type error instead of falling back to a field with the same name. The name
            // lookup accepts only fields of the right type, and it is used when the id is 0 or no
            // longer exists.
            var field = (request.ExistingId > 0 ? fields.FirstOrDefault(f => f.Id == request.ExistingId) : null)
                ?? fields.FirstOrDefault(f => SameName(f.Name, request.Name) && f.Matches(request.Role));

            if (field is not null)
            {
                results.Add(field.Matches(request.Role)
                    ? new OmsFieldResult(request.Role, field.Name, field.Id, "Gotowe — pole przypisane.")
                    : new OmsFieldResult(request.Role, field.Name, null, WrongType(request.Role), Error: true));
                continue;
            }

            if (!create)
            {
                results.Add(new OmsFieldResult(request.Role, request.Name, null,
                    "Nie ma takiego pola w sklepie. Wybierz pole z listy albo utwórz nowe.", Error: true));
                continue;
            }

            try
            {
                var id = await source.CreateAsync(settings, request.Name, request.Role, ct);
                results.Add(new OmsFieldResult(request.Role, request.Name, id, "Gotowe — utworzono pole w sklepie.", Created: true));
                created = true;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                results.Add(new OmsFieldResult(request.Role, request.Name, null,
                    "Nie udało się utworzyć pola: " + ex.Message, Error: true));
            }
        }

        // The fields are read again only after something was created, so the returned list
        // includes the new fields; otherwise the first read is returned as is.
        if (created)
            fields = await source.ReadAsync(settings, ct);

        return new OmsFieldPreparation(results, fields);
    }
}
