using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Sekwencja numeracji — ostatni wydany numer.
/// </summary>
public sealed class PosNumberSequence
{
    public int Id { get; set; }
    /// <summary>
    /// Holds the last number handed out, so the next number is LastNumber + 1; with 0 the first
    /// number issued is 1.
    /// </summary>
    public int LastNumber { get; set; }
}
