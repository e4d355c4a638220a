using System.Net.NetworkInformation;
using System.IO.Ports;
using FenteBex.Printers.Diagnostics;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>Wynik „Sprawdź drukarkę”: wiersze, odczyty drukarki, kontekst i raport do skopiowania.</summary>
public sealed record PrinterCheckRun(
    IReadOnlyList<CheckResult> Results,
    PrinterDiagnosticsSnapshot Snapshot,
    PrinterCheckContext Context,
    DateTimeOffset At,
    long ElapsedMs,
    string ReportText)
{
    /// <summary>Jedno zdanie podsumowania.</summary>
    public string Summary
    {
        get
        {
            var errors = Results.Count(x => x.Severity == CheckSeverity.Error);
            var warnings = Results.Count(x => x.Severity == CheckSeverity.Warning);
            if (errors == 0 && warnings == 0)
                return "Drukarka działa poprawnie.";
            // Only non-zero counts are listed, joined with a comma. With errors and no warnings
            // the result is just the error phrase.
            return string.Join(", ", new[]
            {
                errors > 0 ? PrinterCheckReport.Plural(errors, "1 błąd", $"{errors} błędy", $"{errors} błędów") : null,
                warnings > 0 ? PrinterCheckReport.Plural(warnings, "1 ostrzeżenie", $"{warnings} ostrzeżenia", $"{warnings} ostrzeżeń") : null
            }.Where(x => x is not null));
        }
    }
}

/// <summary>Czasy i adres sprawdzania zegara w „Sprawdź drukarkę”.</summary>
public sealed class PrinterCheckOptions
{
    public TimeSpan Timeout { get; init; } = TimeSpan.FromSeconds(60);

    /// <summary>Adres, którego nagłówek Date porównujemy z zegarem komputera; pusty — bez sprawdzania.</summary>
    public string ClockCheckUrl { get; init; } = "";

    public TimeSpan ClockCheckTimeout { get; init; } = TimeSpan.FromSeconds(3);
}

/// <summary>Co widzi komputer: karty sieciowe, porty COM, ping.</summary>
public interface IHostNetworkProbe
{
    IReadOnlyList<HostAdapter> GetAdapters();

    string[] GetSerialPorts();

    Task<bool> PingAsync(string host, TimeSpan timeout, CancellationToken ct);

    /// <summary>null — port się otwiera; inaczej treść błędu.</summary>
    string? TryOpenSerialPort(string port);
}

public sealed class HostNetworkProbe : IHostNetworkProbe
{
    /// <summary>
    /// Only interfaces that are up and not loopback are kept, and only their IPv4 addresses. An
    /// interface with several IPv4 addresses gives one entry per address, and each entry carries
    /// the interface's full gateway and DNS lists.
    /// </summary>
    public IReadOnlyList<HostAdapter> GetAdapters()
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n =>
            {
                var props = n.GetIPProperties();
                var gateways = props.GatewayAddresses.Select(g => g.Address.ToString()).ToList();
                var dns = props.DnsAddresses.Select(d => d.ToString()).ToList();
                return props.UnicastAddresses
                    .Where(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => new HostAdapter(n.Name, a.Address.ToString(), a.IPv4Mask?.ToString() ?? "", gateways, dns));
            })
            .ToList();

    public string[] GetSerialPorts() => SerialPort.GetPortNames();

    public async Task<bool> PingAsync(string host, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(host, timeout, cancellationToken: ct).ConfigureAwait(false);
            // Any status other than Success counts as unreachable. A PingException also gives
            // false, while cancellation and other exceptions propagate to the caller.
            return reply.Status == IPStatus.Success;
        }
        catch (PingException)
        {
            return false;
        }
    }

    public string? TryOpenSerialPort(string port)
    {
        try
        {
            // The port is opened and closed straight away by disposal. Any exception is turned
            // into its message instead of being thrown.
            using var serial = new SerialPort(port);
            serial.Open();
            return null;
        }
        catch (Exception ex)
        {
            return ex.Message;
        }
    }
}
