namespace FenteBex.MAUI.Shared.FiscalHelper
{
    /// <summary>Wynik zapisu ustawień fiskalnych.</summary>
    public enum SettingsSaveResult
    {
        /// <summary>Zapisano, zmiany trafiły do historii.</summary>
        Saved,
        /// <summary>Zapisano bez wpisu w historii — nic się nie zmieniło.</summary>
        SavedWithoutHistory,
        /// <summary>Brak ustawień do zapisu.</summary>
        SkippedNull,
        /// <summary>Trwa okno wstrzymania połączeń z bazą — nie zapisano.</summary>
        SkippedQuietWindow
    }
}
