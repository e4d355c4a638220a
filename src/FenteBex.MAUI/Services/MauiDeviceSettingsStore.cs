/*
 * Reads and writes settings synchronously through MAUI Preferences and returns completed
 * ValueTasks; the cancellation tokens are ignored. Session flags live only in a static in-memory
 * set, so they reset with every process start.
 */
using Microsoft.Maui.Storage;
using FenteBex.MAUI.Shared.Services.Device;

namespace FenteBex.MAUI.Services;

/// <summary>
/// Backs <see cref="IDeviceSettingsStore"/> with MAUI <see cref="Preferences"/>.
/// </summary>
public sealed class MauiDeviceSettingsStore : IDeviceSettingsStore
{
    private static readonly HashSet<string> SessionFlags = new();
    private static readonly Lock Gate = new();

    public ValueTask<string?> GetAsync(string key, CancellationToken ct = default)
        => ValueTask.FromResult(Preferences.Default.Get(key, (string?)null));

    public ValueTask SetAsync(string key, string value, CancellationToken ct = default)
    {
        Preferences.Default.Set(key, value);
        return ValueTask.CompletedTask;
    }

    public ValueTask<bool> MarkSessionFlagAsync(string key, CancellationToken ct = default)
    {
        // Add returns true only the first time a key is marked in this process. The lock is needed
        // because the set is static and shared by all instances.
        lock (Gate)
            return ValueTask.FromResult(SessionFlags.Add(key));
    }
}
