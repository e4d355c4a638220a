/*
 * Persisted record of an OMS sale whose fiscal printout already exists, linked by the receipt id,
 * OMS name and marker, with a state plus attempt count, last error and timestamps for scheduling
 * further attempts.
 */
using System.ComponentModel.DataAnnotations;

namespace FenteBex.MAUI.Shared.Data;

/// <summary>Przejsciowa sprzedaz OMS: fiskalny wydruk jest tworzony przed wyslaniem znacznikow.</summary>
public sealed class PosOmsOrder
{
    public int Id { get; set; }
    [Required, MaxLength(50)] public string KasaReceiptId { get; set; } = "";
    [Required, MaxLength(20)] public string Oms { get; set; } = "";
    [Required, MaxLength(100)] public string Marker { get; set; } = "";
    public PosOmsOrderState State { get; set; }
    [MaxLength(64)] public string? OmsOrderId { get; set; }
    public int Attempts { get; set; }
    [MaxLength(2000)] public string? LastError { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// Null means no next attempt time is set; paired with Attempts and LastError.
    /// </summary>
    public DateTime? NextAttemptAt { get; set; }
    public DateTime? FilesSentAt { get; set; }
    [MaxLength(20)] public string? OmsStatusId { get; set; }
    public int? MarkerFieldId { get; set; }
}
