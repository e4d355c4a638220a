using System;
using System.ComponentModel.DataAnnotations;

namespace FenteBex.Printers.Models;

/// <summary>
/// Wpis historii zmian ustawień.
/// </summary>
public class SettingsHistory
{
    [Key]
    public int Id { get; set; }
    public DateTime ChangedAt { get; set; }

    /// <summary>
    /// Records where the change came from. ChangedBy, MachineName and InstanceName identify who
    /// made it.
    /// </summary>
    public SettingsChangeOrigin Origin { get; set; }

    /// <summary>Nazwa użytkownika wykonującego zmianę.</summary>
    public string ChangedBy { get; set; } = "";

    /// <summary>Nazwa komputera wykonującego zmianę.</summary>
    public string MachineName { get; set; } = "";
    public string InstanceName { get; set; } = "";

    /// <summary>Łączna liczba zmodyfikowanych pól w stosunku do poprzedniego stanu.</summary>
    public int ChangeCount { get; set; }

    /// <summary>Pełny snapshot ustawień w postaci JSON.</summary>
    public string SnapshotJson { get; set; } = "";

    /// <summary>JSON zawierający wyłącznie pola różniące się od poprzedniego stanu.</summary>
    public string DiffJson { get; set; } = "";

    /// <summary>Id wpisu historii, z którego przywrócono ustawienia.</summary>
    public int? RestoredFromId { get; set; }
    /// <summary>
    /// Set together with RestoredFromId when the entry restores an earlier one.
    /// </summary>
    public DateTime? RestoredFromChangedAt { get; set; }
}
