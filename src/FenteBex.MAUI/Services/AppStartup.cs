/*
 * Task that callers can await for startup; it defaults to already completed.
 */
namespace FenteBex.MAUI.Services;

public static class AppStartup
{
    public static Task Ready { get; set; } = Task.CompletedTask;
}
