/*
 * Holds host-side adapter addresses, a nullable ping outcome, COM port names and a port-open error
 * message.
 */
namespace FenteBex.Printers.Diagnostics;

public sealed record HostAdapter(
    string Name,
    string Ip,
    string Mask,
    IReadOnlyList<string> Gateways,
    IReadOnlyList<string> Dns);

public sealed class HostNetworkInfo
{
    public List<HostAdapter> Adapters { get; init; } = [];
    public bool? PingOk { get; set; }

    public string[]? ComPorts { get; set; }
    public string? ComOpenError { get; set; }
}
