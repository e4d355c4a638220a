/*
 * Holds a printer's network settings, formats them for display, and turns IPv4 text into a fixed
 * three-digit-per-octet form or throws ArgumentException.
 */
namespace FenteBex.Printers.Models;

/// <summary>
/// Konfiguracja sieci drukarki. Puste string oznacza „protokół tego nie podaje", nie „puste pole urządzenia".
/// </summary>
public class NetworkConfig
{
    /// <summary>Numer interfejsu sieciowego drukarki.</summary>
    public int InterfaceNo { get; set; } = 1;

    /// <summary>`true` gdy adres dynamiczny DHCP; przy `false` pola poniżej są statyczne.</summary>
    public bool Dhcp { get; set; } = true;

    public string IpAddress { get; set; } = "";
    public string SubnetMask { get; set; } = "";
    public string Gateway { get; set; } = "";

    public string Dns1 { get; set; } = "";
    public string Dns2 { get; set; } = "";

    /// <summary>
    /// With Dhcp on, the static address fields are left out entirely.
    /// </summary>
    public override string ToString() => Dhcp
        ? $"DHCP włączony (interfejs {InterfaceNo})"
        : $"Statyczny IP {IpAddress}/{SubnetMask}, brama {Gateway}, DNS {Dns1}/{Dns2}";

    public static string NormalizeAndValidateIp(string? ip, string fieldName, bool allowEmpty = false)
    {
        if (string.IsNullOrWhiteSpace(ip))
        {
            // Null or blank input passes as an empty string only when allowEmpty is set.
            if (allowEmpty) return "";
            throw new ArgumentException($"{fieldName}: pole wymagane (przykład: 192.168.0.1)");
        }

        var trimmed = ip.Trim();
        var parts = trimmed.Split('.');
        // Exactly four dot-separated parts are required, so "10.0.0" and "1.2.3.4.5" both fail.
        if (parts.Length != 4)
            throw new ArgumentException($"{fieldName}: niepoprawny format '{trimmed}'. Oczekiwane 4 oktety rozdzielone kropkami (np. 192.168.0.1)");

        var normalized = new string[4];
        for (int i = 0; i < 4; i++)
        {
            if (!int.TryParse(parts[i], out var octet) || octet < 0 || octet > 255)
                throw new ArgumentException($"{fieldName}: niepoprawny oktet '{parts[i]}' w '{trimmed}' (musi być liczbą 0-255)");
            normalized[i] = octet.ToString("D3");
        }
        return string.Join('.', normalized);
    }
}
