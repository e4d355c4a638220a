/*
 * Uploads the PDF of the one warehouse release (WZ) linked to a saved sales document into a
 * separate Sellasist field. This applies only when Subiekt and Sellasist are configured and the
 * series is on the selected list. Lookup, rendering and upload are passed in as delegates.
 * UploadAsync checks selection, configuration and IDs, then renders the PDF, checks it and sends
 * it, returning how many files it uploaded (0 or 1).
 */
using CalmeZa.Shared.UserInfo;
using CalmeZa.Shared.UserInfo.SettingsEnums;

namespace CalmeZa.Shared.Utilities;
public static class RelatedWzUpload
{
    /// <summary>
    /// A null series list means nothing is selected.
    /// </summary>
    public static bool IsSelected(UserSettings settings, long seriesId)
        => settings.UploadRelatedWzForSeriesIds?.Contains(seriesId) == true
           && settings.ErpType == ErpTypeEnum.Subiekt
           && settings.OmsTypeEnum == OmsTypeEnum.Sellasist;

    public static void ValidateConfiguration(UserSettings settings, long seriesId)
    {
        if (!IsSelected(settings, seriesId)) return;
        if (settings.RelatedWzPdfFieldId <= 0)
            throw new InvalidOperationException("Wybierz pole dodatkowe Sellasist na powiązane WZ albo wyczyść listę serii do wgrywania WZ.");
        // The same field would overwrite the invoice or receipt file already stored there.
        if (settings.RelatedWzPdfFieldId == settings.InvoiceFieldId)
            throw new InvalidOperationException("Pole na WZ musi być inne niż pole na fakturę lub paragon, aby nie nadpisać dokumentu sprzedaży.");
    }

    public static async Task<int> UploadAsync(
        UserSettings settings, long seriesId, int salesDocId,
        Func<int, Task<List<int>>> findWarehouseReleases,
        Func<int, Task<byte[]>> renderPdf,
        Func<int, string, Task> uploadFile,
        CancellationToken ct = default)
    {
        if (!IsSelected(settings, seriesId)) return 0;
        // Configuration errors throw before any delegate is called.
        ValidateConfiguration(settings, seriesId);
        if (salesDocId <= 0)
            throw new InvalidOperationException("Brak ID zapisanego dokumentu sprzedaży; nie można odszukać powiązanego WZ.");
        ct.ThrowIfCancellationRequested();
        // Duplicates collapse, so [7, 7] becomes [7] and the upload goes ahead.
        var ids = (await findWarehouseReleases(salesDocId)).Distinct().OrderBy(x => x).ToArray();
        if (ids.Any(x => x <= 0)) throw new InvalidOperationException("Nieprawidłowe ID powiązanego WZ.");
        // No linked WZ is not an error, and nothing is uploaded.
        if (ids.Length == 0) return 0;
        if (ids.Length != 1)
            throw new InvalidOperationException("Znaleziono kilka powiązanych WZ. Nie można wybrać jednego dokumentu do osobnego pola Sellasist.");

        var pdf = await renderPdf(ids[0]);
        // The first five bytes must be the "%PDF-" signature, so shorter output is rejected.
        if (pdf.Length < 5 || pdf[0] != '%' || pdf[1] != 'P' || pdf[2] != 'D' || pdf[3] != 'F' || pdf[4] != '-')
            throw new InvalidOperationException($"Subiekt nie zwrócił poprawnego PDF dla WZ {ids[0]}.");
        // A cancel made while the PDF was rendering stops the run before anything is sent.
        ct.ThrowIfCancellationRequested();
        await uploadFile(settings.RelatedWzPdfFieldId, Convert.ToBase64String(pdf));
        return 1;
    }
}
