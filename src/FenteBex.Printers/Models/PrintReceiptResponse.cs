namespace FenteBex.Printers.Models
{
    /// <summary>
    /// Wynik próby wydruku paragonu fiskalnego. Sam <see cref="Sucess"/> nie odróżnia „drukarka odrzuciła polecenie" od „wynik nieznany" — do tego służy <see cref="EffectiveOutcome"/>.
    /// </summary>
    public class PrintReceiptResponse
    {
        // Nazwa zostaje bez zmian ze względu na istniejące wywołania.
        public bool Sucess { get; set; }

        /// <summary>Znaczenie wykonanego polecenia. Nowe wywołania powinny czytać <see cref="EffectiveOutcome"/>.</summary>
        public PrintOutcome Outcome { get; set; }

        /// <summary>
        /// Only when Outcome was never set does the result fall back to the Sucess flag; any
        /// explicit Outcome wins over it.
        /// </summary>
        public PrintOutcome EffectiveOutcome => Outcome == PrintOutcome.NotSet
            ? (Sucess ? PrintOutcome.Printed : PrintOutcome.Failed)
            : Outcome;

        /// <summary>`true` gdy wydruk paragonu został potwierdzony po ponownym połączeniu z drukarką.</summary>
        public bool RecoveredAfterConnectionLoss { get; set; }

        public string ReceiptNumber { get; set; } = string.Empty;

        public string Message { get; set; } = string.Empty;

        /// <summary>`true`: przed kolejną sprzedażą wymagany jest raport dobowy.</summary>
        public bool DailyReportRequired { get; set; }

        // Dane e-paragonu drukarek Elzab; puste dla innych protokołów.
        public string? ElzrenleNixJson { get; set; }
        public int? ElzabReceiptNo { get; set; }
        public int? ElzfenteBexDay { get; set; }
        public decimal? ElzabExpectedTotal { get; set; }
    }
}
