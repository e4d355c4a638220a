/*
 * Keeps one Apilo connection record as JSON, protected by an IBytesProtector and stored in a file
 * in the app data folder. Load reads and unprotects the file only once, caches the JSON text, and
 * builds a new object from that cache on each call. Save and Clear update the file and the cache
 * together, so later loads skip the disk. A second, plain-text file holds the last account
 * address, and Clear leaves it in place. File and cache work in every public member runs under one
 * shared lock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using BradeZo;
using CalmeZa.Shared.Apilo;

namespace FenteBex.MAUI.Shared.Services.Apilo;

/// <summary>Apilo connection data, stored protected on disk.</summary>
public sealed class ApiloConnectionStore : IApiloConnectionStore
{
    public const string FileName = "apilo-connection.dat";

    private readonly string _path;
    private readonly IBytesProtector _protector;
    private readonly object _lock = new();
    /// <summary>
    /// When _loaded is true, a null _json means there is no connection; while _loaded is false, the
    /// file has not been read yet.
    /// </summary>
    private string? _json;
    private bool _loaded;

    public ApiloConnectionStore()
        : this(System.IO.Path.Combine(ServiceInjectionHelper.GetAppDataPath(), FileName),
            BytesProtector.Create())
    {
    }

    internal ApiloConnectionStore(string path, IBytesProtector protector)
    {
        _path = path;
        _protector = protector;
    }

    public ApiloConnectionData? Load()
    {
        lock (_lock)
        {
            if (!_loaded)
            {
                _json = ReadFile();
                _loaded = true;
            }

            // Deserializing on each call hands every caller its own object, so no caller can
            // change the cached state.
            return _json == null
                ? null
                : JsonSerializer.Deserialize<ApiloConnectionData>(_json);
        }
    }

    public void Save(ApiloConnectionData data)
    {
        // Serialization runs outside the lock; only protection, file work and the cache update are
        // serialized.
        var json = JsonSerializer.Serialize(data);
        lock (_lock)
        {
            var protectedBytes = _protector.Protect(Encoding.UTF8.GetBytes(json));
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            // Writing to a uniquely named temporary file and then moving it over the target means
            // a failed write leaves the previous file intact.
            var temp = _path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    stream.Write(protectedBytes);
                    stream.Flush(true);
                }

                File.Move(temp, _path, overwrite: true);
            }
            finally
            {
                // After a successful move the temporary file is gone, so this only removes
                // leftovers from a failed write or move.
                if (File.Exists(temp)) File.Delete(temp);
            }

            // The cache changes only after the move succeeds; if the save throws, Load keeps
            // returning the earlier data.
            _json = json;
            _loaded = true;
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            if (File.Exists(_path)) File.Delete(_path);
            _json = null;
            _loaded = true;
        }
    }

    /// <summary>The account last connected, so a new connection form can repeat it.
    /// Address only — no secrets — so it stays readable, and it outlives Clear().</summary>
    private string LastAccountPath => System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_path)!, "apilo-last-account.txt");

    public string? LastAccountUrl
    {
        get
        {
            lock (_lock)
            {
                try
                {
                    var value = File.Exists(LastAccountPath)
                        ? File.ReadAllText(LastAccountPath).Trim()
                        : "";
                    // A missing file or one holding only whitespace gives null.
                    return value.Length == 0 ? null : value;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    return null;
                }
            }
        }
    }

    public void RememberLastAccount(string? accountUrl)
    {
        lock (_lock)
        {
            // A null or blank address forgets the stored one by deleting its file.
            if (string.IsNullOrWhiteSpace(accountUrl))
            {
                if (File.Exists(LastAccountPath)) File.Delete(LastAccountPath);
                return;
            }

            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_path)!);
            File.WriteAllText(LastAccountPath, accountUrl.Trim());
        }
    }

    private string? ReadFile()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var json = Encoding.UTF8.GetString(_protector.Unprotect(File.ReadAllBytes(_path)));
            // JSON that deserializes to null, such as the literal null, is treated as no
            // connection.
            return JsonSerializer.Deserialize<ApiloConnectionData>(json) == null ? null : json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
            or CryptographicException or FormatException)
        {
            // Unreadable -> not connected. The user reconnects; nothing leaks.
            return null;
        }
    }
}
