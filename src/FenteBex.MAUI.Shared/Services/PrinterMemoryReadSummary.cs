/*
 * Immutable record holding a document count, completed and stopped flags, and an optional error
 * text.
 */
namespace FenteBex.MAUI.Shared.Services;

public sealed record PrinterMemoryReadSummary(int DocumentsRead, bool Completed, bool Stopped, string? Error);
