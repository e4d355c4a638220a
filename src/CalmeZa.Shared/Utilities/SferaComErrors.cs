namespace CalmeZa.Shared.Utilities;

public static class SferaComErrors
{
    /// <summary>
    /// Kody HRESULT oznaczające awarię lub utratę połączenia z obiektem COM Sfery.</summary>
    public static bool IsFatal(uint hr)
        => hr switch
        {
            // E_UNEXPECTED
            0x8000FFFF => true,
            // RPC_E_SERVERFAULT
            0x80010105 => true,
            // RPC_E_DISCONNECTED
            0x80010108 => true,
            // RPC_E_INVALID_OBJECT
            0x80010114 => true,
            // RPC_S_SERVER_UNAVAILABLE
            0x800706BA => true,
            _ => false
        };

    /// <summary>
    /// Podpowiedź dla nieudanego przygotowania e-Faktury, zależna od tego, czy integrator działa
    /// na koncie administratora z obniżonymi uprawnieniami.
    /// </summary>
    public static string? EInvoiceGenerationHint(uint hr)
        => EInvoiceGenerationHint(hr, ProcessIntegrity.IsAdministratorBelowHigh);

    /// <summary>
    /// Only this single HRESULT gets a hint; every other code returns null.
    /// </summary>
    public static string? EInvoiceGenerationHint(uint hr, bool administratorBelowHigh)
    {
        if (hr != 0x80041A54) return null;
        return administratorBelowHigh
            ? "Subiekt nie podał powodu. Integrator działa na koncie administratora z obniżonymi uprawnieniami — w takim układzie Subiekt nie przygotuje e-Faktury. Zaktualizuj AB Connect Guard do najnowszej wersji i uruchom integrator ponownie."
            : "Subiekt nie podał powodu. Zgłoś ten błąd serwisowi AB Connect.";
    }
}
