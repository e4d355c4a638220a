using System;
using System.ComponentModel.DataAnnotations;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>
/// Klucz API. Przechowujemy tylko hash SHA-256 klucza, nie sam klucz.
/// </summary>
public sealed class ApiKey
{
    /// <summary>
    /// Database key, separate from the key hash used to look up a presented key.
    /// </summary>
    public int Id { get; set; }

    /// <summary>Etykieta widoczna w GUI (kto/do czego klucz).</summary>
    [Required, MaxLength(100)]
    public string Name { get; set; } = "";

    /// <summary>Pierwsze 8 znakow klucza. Sluzy do UI: user
    /// potrafi rozroznic klucze bez pokazywania calego stringa.</summary>
    [Required, MaxLength(8)]
    public string KeyPrefix { get; set; } = "";

    /// <summary>SHA-256 hex calego stringa klucza.</summary>
    [Required, MaxLength(64)]
    public string KeyHash { get; set; } = "";

    /// <summary>
    /// Stored in UTC, like the other timestamps in this entity.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    /// <summary>Jesli ustawione, klucz jest odwolany i nie bedzie akceptowany.</summary>
    public DateTime? RevokedAtUtc { get; set; }

    /// <summary>Ostatnie uzycie.</summary>
    public DateTime? LastUsedAtUtc { get; set; }

    /// <summary>IP z ktorego klucz byl uzywany ostatnio.</summary>
    [MaxLength(45)]
    public string? LastUsedFrom { get; set; }
}
