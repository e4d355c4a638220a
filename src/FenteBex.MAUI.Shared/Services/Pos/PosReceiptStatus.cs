namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Ostatnie paragony kasjera.</summary>
public sealed record PosRecentReceipt(
    string? ReceiptId, string OrderNumber, string FiscalId, DateTime DateAdd,
    decimal Total, string PaymentMethod, bool HasEReceipt, bool Paper);

/// <summary>Status wysylki paragonu.</summary>
public sealed record PosReceiptStatus(
    string FiscalId, bool HasEReceipt, bool Paper, bool EmailDelivery,
    string? BuyerEmail, DateTime? EmailSentAt, string? EmailSentError);
