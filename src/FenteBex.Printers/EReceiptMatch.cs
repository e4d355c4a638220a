using System;
using System.Collections.Generic;
using System.Linq;
using FenteBex.Printers.Models;

namespace FenteBex.Printers
{
    /// <summary>
    /// Wynik porównania kwoty dokumentu e-paragonu z kwotą pozycji zamówienia.
    /// </summary>
    public sealed record EReceiptMatch(
        EReceiptMatchResult Result,
        string Number,
        decimal? EReceiptTotal,
        decimal ExpectedTotal)
    {
        /// <summary>Tylko wynik potwierdzony albo z wyłączonym podpisem pozwala oznaczyć dokument.</summary>
        public bool CanMark => Result is EReceiptMatchResult.Confirmed or EReceiptMatchResult.SigningDisabled;
    }

    public static class EReceiptMatcher
    {
        /// <summary>
        /// Tolerancja zaokrągleń: jeden grosz na pozycję.
        /// </summary>
        private const decimal TolerancePerItem = 0.01m;

        /// <summary>
        /// Porównuje kwotę dokumentu z sumą pozycji (ilość × cena brutto) z pominięciem opakowań.
        /// Brak numeru dowodu albo kwoty w odpowiedzi daje osobny wynik; różnica w granicach
        /// tolerancji (grosz na pozycję, co najmniej jeden) oznacza zgodność.
        /// </summary>
        public static EReceiptMatch Check(string? eReceiptJson, IEnumerable<ReceiptProduct> products)
        {
            // Packaging lines and null entries are left out of the expected total; a null list
            // gives a total of 0.
            var nonRelation = (products ?? [])
                .Where(p => p != null && !p.IsPackaging)
                .ToList();
            var relationTotal = nonRelation.Sum(p => p.Quantity * p.PriceBrutto);

            // The number is checked before the amount, so a response lacking both reports
            // NoDocumentNumber.
            if (!EReceiptInfo.TryGetDocumentNumber(eReceiptJson, out var number))
            {
                return new EReceiptMatch(EReceiptMatchResult.NoDocumentNumber, "", null, relationTotal);
            }

            if (!EReceiptInfo.TryGetFiscalTotal(eReceiptJson, out var eReceiptTotal))
            {
                return new EReceiptMatch(EReceiptMatchResult.AmountUnknown, number, null, relationTotal);
            }

            // The tolerance grows with the number of lines: 3 lines allow 0.03; an empty list
            // still allows 0.01.
            var tolerance = TolerancePerItem * Math.Max(1, nonRelation.Count);
            // The check is symmetric, so a receipt above or below the items by up to the tolerance
            // is still confirmed.
            var result = Math.Abs(eReceiptTotal - relationTotal) <= tolerance
                ? EReceiptMatchResult.Confirmed
                : EReceiptMatchResult.AmountMismatch;

            return new EReceiptMatch(result, number, eReceiptTotal, relationTotal);
        }
    }
}
