/*
 * Defines how Apilo connection data is persisted: load, save and clear one record with the account
 * URL, client credentials, both tokens and their expiry times. The last-account members have
 * default bodies that return null and do nothing, so implementers may skip them.
 */
namespace CalmeZa.Shared.Apilo;

/// <summary>
/// Persystencja danych połączenia z Apilo.
/// </summary>
public interface IApiloConnectionStore
{
    ApiloConnectionData Load();
    void Save(ApiloConnectionData data);
    void Clear();

    /// <summary>
    /// Ostatnio użyty account_url. Domyślnie null.
    /// </summary>
    string? LastAccountUrl => null;
    void RememberLastAccount(string accountUrl) { }
}

public sealed class ApiloConnectionData
{
    public string AccountUrl { get; set; } = "";
    public string ClientId { get; set; } = "";
    public string ClientSecret { get; set; } = "";
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    public DateTimeOffset? AccessTokenExpiresAt { get; set; }
    public DateTimeOffset? RefreshTokenExpiresAt { get; set; }
    public DateTimeOffset? MarkBlockedAt { get; set; }
}
