/*
 * Carries a toast's text, an error flag and an optional asynchronous undo callback.
 */
namespace FenteBex.MAUI.Shared.Pages.Kasa;

public sealed record KasaToast(string Text, bool Error, Func<Task>? Undo);
