namespace CalmeZa.Shared.Common
{
    /// <summary>
    /// Retry cap dla uploadu faktur KSeF (UPO + PDF). Klucz = nr KSeF.
    /// </summary>
    public sealed class KsefUploadRetries
    {
        /// <summary>Maks. liczba prób per faktura.</summary>
        public const int MaxAttempts = 3;
        private readonly Dictionary<string, (int Attempts, bool PdfUploaded)> _state = new(StringComparer.Ordinal);

        /// <summary>Czy PDF został wgrany w poprzednim przebiegu.</summary>
        public bool PdfAlreadyUploaded(string ksefNumber)
            => !string.IsNullOrWhiteSpace(ksefNumber)
               && _state.TryGetValue(ksefNumber, out var v)
               && v.PdfUploaded;

        /// <summary>Rozlicza próbę uploadu. Ustawia <paramref name="attempts"/> na bieżącą liczbę prób.</summary>
        public Outcome Complete(string ksefNumber, bool pdfOk, bool numberOk, bool pdfUploaded, out int attempts)
        {
            // A blank number reports one attempt and keeps no state.
            attempts = 1;
            if (string.IsNullOrWhiteSpace(ksefNumber)) return Outcome.Done; // bez numeru nie da się identyfikować; nie ścigaj w kółko
            _state.TryGetValue(ksefNumber, out var prev);
            attempts = prev.Attempts + 1;
            // Success clears the entry, so a later call for the same number starts again at one
            // attempt.
            if (pdfOk && numberOk) { _state.Remove(ksefNumber); return Outcome.Done; }
            // With MaxAttempts 3, the third failed call gives up and forgets the number.
            if (attempts >= MaxAttempts) { _state.Remove(ksefNumber); return Outcome.GiveUp; }
            // The PDF flag only ever turns on, so a retry that skips the PDF keeps knowing it was
            // already uploaded.
            _state[ksefNumber] = (attempts, prev.PdfUploaded || pdfUploaded);
            return Outcome.Retry;
        }

        public enum Outcome { Done, Retry, GiveUp }
    }
}
