/*
 * Picks the status id to apply after a document succeeds or fails. Each public method first looks
 * up a per-series mapping from the user settings and reports through fromMapping whether the value
 * came from there. Otherwise it falls back to the global settings for normal or corrective
 * documents. A null result means no status change, and the short overloads discard fromMapping.
 */
using System.Collections.Generic;
using CalmeZa.Shared.UserInfo;
using SettingsEnums = CalmeZa.Shared.UserInfo.SettingsEnums;

namespace CalmeZa.Shared.Utilities;

public static class DocumentStatusResolver
{
    public static long? Success(UserSettings us, long seriesId, bool correction)
        => Success(us, seriesId, correction, out _);

    public static long? Success(
      UserSettings us,
      long seriesId,
      bool correction,
      out bool fromMapping)
    {
        var mapped = Mapped(us, us.SeriesIdToSuccessStatusId, seriesId);
        fromMapping = mapped.HasValue;
        if (mapped.HasValue) return mapped;
        // A non-corrective document falls back to the after-FS status only when
        // ChangeStatusAfterFS is on; a corrective one uses the after-correction pair below.
        if (!correction) return us.ChangeStatusAfterFS ? us.OMSChangeStatusAfterFSStatusId : null;
        return us.ChangeStatusAfterCorrect
          ? us.OMSChangeStatusAfterCorrectStatusId
          : null;
    }

    public static long? Error(UserSettings us, long seriesId, bool correction)
        => Error(us, seriesId, correction, out _);

    public static long? Error(
      UserSettings us,
      long seriesId,
      bool correction,
      out bool fromMapping)
    {
        var mapped = Mapped(us, us.SeriesIdToErrorStatusId, seriesId);
        fromMapping = mapped.HasValue;
        if (mapped.HasValue) return mapped;

        // The error fallback applies only when MissingProductIdentifierOtherDocuments contains
        // ChangeCallerStatus; the correction flag then picks the corrective-invoice status over
        // the other-documents one.
        return us.MissingProductIdentifierOtherDocuments.Contains(
          SettingsEnums.MissingSKUHandlingEnum.ChangeCallerStatus)
          ? (correction ? us.OMSMissingSkuCorrectiveInvoicesNewStatus : us.OMSMissingSkuOtherDocumentsNewStatus)
          : null;
    }

    /// <summary>
    /// Keys are the series id as a decimal string, so seriesId 12 looks up "12". A missing map,
    /// disabled mapping, or a stored value of zero or less all give null, which lets callers fall
    /// through to their defaults.
    /// </summary>
    private static long? Mapped(UserSettings us, Dictionary<string, long> map, long seriesId)
        => us.UseSeriesStatusMapping && map is not null && map.TryGetValue(seriesId.ToString(), out var statusId) && statusId > 0
          ? statusId
          : null;
}
