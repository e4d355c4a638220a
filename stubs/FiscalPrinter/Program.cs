// Stand-in for a fiscal printer (POSNET, NOVITUS or ELZAB) on a loopback TCP port, used instead
// of a real device when running and testing FenteBex.Printers.
// Usage: FiscalPrinter <posnet|novitus|elzab> <port> [--eparagon-server <url>] [--fsp-port <udp port, POSNET, 2121>]
using FiscalPrinterStandIn;

if (args.Length < 2 || !Enum.TryParse<Protocol>(args[0], true, out var protocol) || !int.TryParse(args[1], out int port))
{
    Console.Error.WriteLine("Użycie: FiscalPrinter <posnet|novitus|elzab> <port> [--eparagon-server <url>] [--fsp-port <port UDP>]");
    return 2;
}
int at = Array.IndexOf(args, "--eparagon-server");
var state = new PrinterState { EReceiptServerOverride = at >= 0 && at + 1 < args.Length ? args[at + 1] : null };
int fsp = Array.IndexOf(args, "--fsp-port");
using var server = new StandInServer(protocol, state, port, fsp >= 0 && fsp + 1 < args.Length ? int.Parse(args[fsp + 1]) : 2121);
server.Start();
Console.WriteLine($"Drukarka zastępcza {protocol} nasłuchuje na 127.0.0.1:{server.Port}"
    + (server.FspPort is { } udp ? $", kopia elektroniczna (FSP) na UDP 127.0.0.1:{udp}" : ""));
var done = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.TrySetResult(); };
await done.Task;
return 0;
