/*
 * Turns readings already collected from a fiscal printer, from the computer's network adapters and
 * from the program's settings into an ordered list of check results, each with an id, group, name,
 * severity, message, hint, optional fix action and details. Evaluate runs the connection check
 * first; if the printer did not respond, it adds only the host-versus-printer network comparison
 * (for IP links), a fixed set of skipped entries and the program checks. Otherwise each check
 * method appends to the one shared list in a fixed order, so that order is the order of results.
 * Several methods note the list length before they add anything and later insert an Ok summary at
 * that index when nothing they added is a warning or error. NetworkChecks also reads back what the
 * network rules added to decide how the Internet check words its message. EvaluateConnectionTest
 * is separate and maps one printer connection test to a single K16 result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using FenteBex.Printers.Models;
using FenteBex.Printers.Network;
using EparagonConnection = FenteBex.Printers.Models.EparagonConnectionTestResult;

namespace FenteBex.Printers.Diagnostics;

/// <summary>
/// Zasady diagnostyki drukarki. Czysta funkcja: te same dane wejściowe zawsze dają tę samą listę.
///
/// Klasa tylko interpretuje zebrane dane — sama nie łączy się z siecią ani z portem.
/// </summary>
public static partial class PrinterCheckEvaluator
{
    /// <summary>
    /// Clock thresholds, compared as absolute differences: up to 2 minutes is Ok, more is a
    /// warning, more than 10 minutes is an error, so a 5-minute skew warns and a 12-minute skew
    /// fails.
    /// </summary>
    internal static readonly TimeSpan ClockWarn = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Also the error limit for the computer-versus-printer clock check in Clock; the
    /// computer-versus-server check uses only the warning limit.
    /// </summary>
    internal static readonly TimeSpan ClockError = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Age limits for the last successful repository connection in Internet: older than 48 hours
    /// warns, older than 7 days is an error, both compared with a strict greater-than.
    /// </summary>
    internal static readonly TimeSpan RepositoryWarn = TimeSpan.FromHours(48);
    internal static readonly TimeSpan RepositoryError = TimeSpan.FromDays(7);

    /// <summary>
    /// Progi czasu odpowiedzi drukarki: powyżej pierwszego ostrzeżenie, powyżej drugiego błąd.
    /// </summary>
    internal const long ResponseWarnMs = 300;
    /// <summary>
    /// Both limits are checked with a strict greater-than in ResponseTime, so 300 ms is still Ok,
    /// 800 ms warns and 1600 ms is an error.
    /// </summary>
    internal const long ResponseErrorMs = 1500;
    /// <summary>
    /// Free e-receipt slots below this value give the K17-FULL error; exactly 20 free does not.
    /// </summary>
    internal const int EdocFreeError = 20;

    /// <summary>Wspólny tekst dla sprawdzeń K04 i K10.</summary>
    internal const string DailyReportNeeded =
        "Drukarka wymaga raportu dobowego — bez niego nie wystawi paragonu.";
    /// <summary>
    /// Message for checks that need the printer's answer when it gave none; Evaluate attaches it to
    /// every placeholder in its skip list.
    /// </summary>
    internal const string SkippedNoConnection = "Pominięto — brak połączenia z drukarką.";
    /// <summary>
    /// Message EparagonChecks uses when the licence covers paper printouts only.
    /// </summary>
    internal const string SkippedPaperOnly = "Pominięto — licencja na wydruki papierowe.";

    /// <summary>
    /// Builds a new list on every call and reads the time only from now, so results for the same
    /// inputs can be compared or tested without depending on the real clock.
    /// </summary>
    public static IReadOnlyList<CheckResult> Evaluate(
        PrinterDiagnosticsSnapshot snap, HostNetworkInfo host, PrinterCheckContext ctx, DateTimeOffset now)
    {
        // Single list shared by all check methods; each one appends, and some insert at a
        // remembered index.
        var r = new List<CheckResult>();

        // Runs in both branches, so the connection result (K01, K02 or K03) always comes first
        // when one is produced.
        Connection(r, snap, host, ctx);
        // Without a response none of the printer-state readings are usable, so only checks that
        // rely on host data or settings run.
        if (!snap.Responded)
        {
            // Drukarka nie odpowiada — sprawdzenia wymagające jej odpowiedzi są pomijane.
            if (ctx.Connection == ConnectionType.Ip)
                HostVsPrinterNetwork(r, host, ctx, Ipv4Net.Normalize(ctx.IpAddress), null, null, null, false, fromSettingsOnly: true);

            // Placeholders keep the main checks visible as skipped; the state checks that are not
            // listed here (transaction, paper, mode, daily report, encoding, details) produce no
            // entries at all in this branch.
            foreach (var (id, group, name) in new[]
            {
                ("K04", "Połączenie", "Sprzedaż przez to połączenie"),
                ("K11", "Sieć drukarki", "Ustawienia sieci drukarki"),
                ("K13", "Sieć drukarki", "Internet w drukarce"),
                ("K14", "E-paragony", "E-paragony w drukarce"),
                ("K05", "Stan drukarki", "Gotowość drukarki"),
                ("K09", "Stan drukarki", "Zegar drukarki"),
            })
                r.Add(new CheckResult(id, group, name, CheckSeverity.Skipped, SkippedNoConnection));
            // Program looks only at the context, so it gives the same result whether the printer
            // answered or not.
            Program(r, ctx);
            return r;
        }

        // The order of these calls is the order the results are shown in; each method reads the
        // snapshot directly and does not depend on what earlier methods returned.
        SalePermissionCheck(r, snap, ctx);
        // Produces the printer-network, host-network and Internet results together, because the
        // Internet message depends on the network problems found here.
        NetworkChecks(r, snap, host, ctx, now);
        EparagonChecks(r, snap, ctx);
        Readiness(r, snap);
        Transaction(r, snap);
        Paper(r, snap, ctx);
        Mode(r, snap);
        Clock(r, snap, ctx, now);
        DailyReport(r, snap);
        Encoding(r, snap, ctx);
        Program(r, ctx);
        Details(r, snap, ctx);
        return r;
    }

    /// <summary>
    /// Diagnoza testu połączenia drukarki z serwerem e-paragonów (K16) na podstawie kodów,
    /// które podała drukarka.
    /// </summary>
    public static CheckResult EvaluateConnectionTest(EparagonConnection t)
    {
        // Raw values for the details field; a missing code shows as an empty value after its
        // label.
        string Szczegol = $"czas {t.ElapsedMs} ms, ap={t.ApplicationCode}, ht={t.HttpCode}, cu={t.CurlCode}";

        // A non-zero transport code wins over the HTTP code: the printer never reached the server,
        // so the HTTP value is not looked at.
        if (t.CurlCode is { } cu && cu != 0)
        {
            // Adds a likely cause for known codes; for example, code 6 points to DNS. Any code not
            // listed leaves the message without a suffix.
            string dopisek = cu switch
            {
                6 => " Drukarka nie znalazła nazwy serwera — najczęściej zły albo brak serwera DNS w drukarce.",
                7 => " Drukarka nie może nawiązać połączenia — najczęściej zła brama albo zapora w routerze.",
                28 => " Przekroczony czas — drukarka nie dostała odpowiedzi.",
                35 or 60 => " Problem z bezpiecznym połączeniem — sprawdź zegar drukarki.",
                _ => "",
            };
            return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów", CheckSeverity.Error,
                $"Drukarka nie może połączyć się z serwerem e-paragonów (kod {cu}).{dopisek}",
                "Sprawdź bramę i DNS w ustawieniach sieci drukarki oraz czy drukarka ma kabel sieciowy.",
                FixAction: null, Details: Szczegol);
        }
        // Checked only when the transport code is absent or zero; any answer other than 200, such
        // as 403, becomes an error with the send-settings fix.
        if (t.HttpCode is { } ht && ht != 200)
            return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów", CheckSeverity.Error,
                $"Serwer e-paragonów odrzucił połączenie drukarki (odpowiedź {ht}).",
                "Kliknij „Wyślij ustawienia do drukarki” i za kilka minut sprawdź ponownie.",
                FixAction: "send-settings", Details: Szczegol);

        // No transport code, and either no HTTP code or 200, means the test result is incomplete,
        // which gives a warning rather than Ok.
        if (t.CurlCode is null)
            return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów", CheckSeverity.Warning,
                "Drukarka nie podała wyniku testu połączenia.", null, null, Szczegol);

        // Milliseconds to seconds with one decimal; for example, 3260 ms gives 3.3, printed as
        // "3,3" in Polish formatting.
        var sek = Math.Round(t.ElapsedMs / 1000.0, 1);
        // Unlike the other limits, this one is inclusive: exactly 3000 ms already warns.
        if (t.ElapsedMs >= 3000)
            return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów", CheckSeverity.Warning,
                "Połączenie działa, ale wolno — każdy paragon będzie czekał ok. " +
                sek.ToString(CultureInfo.GetCultureInfo("pl-PL")) + " s na wysłanie.",
                "Sprawdź jakość połączenia internetowego drukarki (kabel zamiast Wi-Fi, obciążenie łącza).",
                null, Szczegol);

        return new CheckResult("K16", "E-paragony", "Połączenie drukarki z serwerem e-paragonów", CheckSeverity.Ok,
            "Drukarka łączy się z serwerem e-paragonów (" +
            sek.ToString(CultureInfo.GetCultureInfo("pl-PL")) + " s).",
            null, null, Szczegol);
    }

    // ---------- K01 + K02 + K03: połączenie i czas odpowiedzi ----------

    static void Connection(List<CheckResult> r, PrinterDiagnosticsSnapshot snap, HostNetworkInfo host, PrinterCheckContext ctx)
    {
        // Serial links get their own diagnosis (port list, port in use, no answer); IP links are
        // handled after this block.
        if (ctx.Connection == ConnectionType.SerialPort)
        {
            // Trimmed so that stray spaces in the settings do not make a present port look
            // missing.
            string port = ctx.SerialPort.Trim();
            // Host-side port checks apply only when the printer gave no answer, since a printer
            // that answered proves the port exists and is free.
            if (!snap.Responded)
            {
                // A null list means the port list was not available, so the missing-port test is
                // skipped rather than reported.
                var ports = host.ComPorts;
                // Case-insensitive, so "com3" in the settings matches "COM3" from the system.
                if (ports is not null && !ports.Contains(port, StringComparer.OrdinalIgnoreCase))
                {
                    // Lists what the computer does see so the user can pick the right port; an
                    // empty list gets its own wording.
                    string widzi = ports.Length == 0 ? "żadnego portu COM" : "porty: " + string.Join(", ", ports);
                    r.Add(new("K01", "Połączenie", "Port COM", CheckSeverity.Error,
                        $"Komputer nie widzi portu {port} (widzi {widzi}).",
                        "Sprawdź kabel USB i zasilanie drukarki. W Menedżerze urządzeń zobacz, jaki numer portu dostała drukarka, i wpisz go w ustawieniach."));
                    // One K01 result ends the connection check, so no K03 is added on top of it.
                    return;
                }
                // Any text here means opening the port failed; that text goes into the details.
                if (host.ComOpenError is not null)
                {
                    r.Add(new("K01", "Połączenie", "Port COM", CheckSeverity.Error,
                        $"Port {port} jest zajęty przez inny program.",
                        "Zamknij inne programy sprzedażowe albo serwisowe korzystające z drukarki.",
                        FixAction: null, Details: host.ComOpenError));
                    return;
                }
            }
            // A connect error from the snapshot is reported for serial links whether or not
            // host-side checks ran.
            if (snap.ConnectError is not null)
            {
                r.Add(new("K01", "Połączenie", "Port COM", CheckSeverity.Error, $"Nie udało się otworzyć portu {port}.",
                    "Sprawdź kabel USB i numer portu w ustawieniach; zamknij inne programy korzystające z drukarki.",
                    FixAction: null, Details: snap.ConnectError));
                return;
            }
            // The port opened but nothing answered; the hint adds protocol-specific interface
            // advice, and other protocols get only the general part.
            if (!snap.Responded)
            {
                string odpowiedz = ctx.Protocol switch
                {
                    PrinterProtocol.ELZAB => "W drukarce ustaw protokół STX dla USB i wyłącz ją i włącz ponownie.",
                    PrinterProtocol.NOVITUS => "W menu drukarki przypisz funkcję „PC” do portu, którym drukarka jest podłączona do komputera.",
                    PrinterProtocol.POSNET => "W ustawieniach interfejsów drukarki przypisz PC2 (albo PC1) do USB lub COM.",
                    _ => "",
                };
                // Details note an interrupted connection when the snapshot says the link dropped.
                r.Add(new("K03", "Połączenie", "Połączenie z drukarką", CheckSeverity.Error,
                    "Drukarka nie odpowiada na polecenia przez kabel.",
                    "Wyjdź z menu drukarki i sprawdź wybrany typ drukarki oraz prędkość portu w programie. " + odpowiedz,
                    null, snap.ConnectionLost ? "połączenie przerwane" : null));
                return;
            }
            // The printer answered, so only the response time remains to be graded.
            r.Add(ResponseTime(snap, $"Drukarka odpowiada przez port {port}"));
            return;
        }

        // IP branch. The address is normalized for display; when normalization gives null, the raw
        // text from the settings is shown.
        string ip = ctx.IpAddress, portWydruk = ctx.IpPort.ToString();
        var ip2 = Ipv4Net.Normalize(ip) ?? ip;
        if (snap.ConnectError is not null)
        {
            // A ping that succeeded means something answers at that address but not on the printer
            // port; a failed or missing ping result gets the "cannot see the printer" message
            // instead.
            if (host.PingOk is true)
                r.Add(new("K02", "Połączenie", "Połączenie z drukarką", CheckSeverity.Error,
                    $"Pod adresem {ip2} coś jest, ale nie przyjmuje połączenia na porcie {portWydruk}.",
                    "Sprawdź numer portu w ustawieniach (" + PortHint(ctx.Protocol) + ") albo czy pod tym adresem nie stoi inne urządzenie.",
                    FixAction: null, Details: snap.ConnectError));
            else
                r.Add(new("K02", "Połączenie", "Połączenie z drukarką", CheckSeverity.Error,
                    "Komputer nie widzi drukarki pod adresem " + ip2 + ".",
                    "Sprawdź, czy drukarka jest włączona i ma kabel sieciowy. Odczytaj adres IP w menu drukarki i porównaj z ustawieniami programu.",
                    FixAction: null, Details: snap.ConnectError));
            return;
        }
        // Connected on the network but got no valid reply, which usually means the wrong printer
        // type is selected.
        if (!snap.Responded)
        {
            r.Add(new("K03", "Połączenie", "Połączenie z drukarką", CheckSeverity.Error,
                "Drukarka nie odpowiada na polecenia.",
                "Wyjdź z menu drukarki i sprawdź wybrany typ drukarki w programie (POSNET / Novitus / ELZAB).",
                FixAction: null, Details: snap.ConnectionLost ? "połączenie przerwane" : null));
            return;
        }
        // Same response-time grading as the serial link, with address and port in the Ok text.
        r.Add(ResponseTime(snap, $"Drukarka odpowiada pod adresem {ip2}:{portWydruk}"));
    }

    /// <summary>
    /// Typical port numbers shown in the K02 hint; other protocols are told to read the port in the
    /// printer menu.
    /// </summary>
    static string PortHint(PrinterProtocol protocol) => protocol switch
    {
        PrinterProtocol.POSNET => "POSNET zwykle 6666",
        PrinterProtocol.NOVITUS => "Novitus zwykle 6001",
        _ => "port odczytasz w menu drukarki",
    };

    /// <summary>
    /// Grades ResponseMs against the two limits; a missing value counts as 0 ms and so is reported
    /// as Ok.
    /// </summary>
    static CheckResult ResponseTime(PrinterDiagnosticsSnapshot snap, string ok)
    {
        long ms = snap.ResponseMs.GetValueOrDefault();
        string szczegol = $"{ms} ms";
        if (ms > ResponseErrorMs)
            return new("K03", "Połączenie", "Połączenie z drukarką", CheckSeverity.Error,
                $"Drukarka odpowiada bardzo wolno ({ms} ms) — przy paragonie może zabraknąć czasu.",
                "Podłącz drukarkę kablem zamiast Wi-Fi albo sprawdź obciążenie sieci.", Details: szczegol);
        if (ms > ResponseWarnMs)
            return new("K03", "Połączenie", "Połączenie z drukarką", CheckSeverity.Warning,
                $"Drukarka odpowiada wolno ({ms} ms) — słaby zasięg Wi-Fi albo przeciążona sieć.",
                "Jeśli to możliwe, podłącz drukarkę kablem.", Details: szczegol);
        return new("K03", "Połączenie", "Połączenie z drukarką", CheckSeverity.Ok,
            $"{ok} ({ms} ms).", Details: szczegol);
    }

    // ---------- K04 ----------

    static void SalePermissionCheck(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // Link description used inside the K04 messages.
        string kabel = ctx.Connection == ConnectionType.SerialPort ? "kabel USB / port COM" : "sieć";
        string? szczegol = s.SalePermissionCode;

        // A Thermal protocol on a network port takes precedence: the sale permission is not
        // examined at all in that case.
        if (s.ThermalOverTcp == true)
        {
            // Protokołu Thermal drukarka nie obsługuje przez sieć.
            r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Error,
                "Port drukarki, którym łączy się program, ma ustawiony protokół Thermal — przez sieć drukarka go nie obsługuje.",
                "W menu drukarki ustaw dla tego portu protokół POSNET albo poproś serwis.", Details: szczegol));
        }
        else
        {
            // Maps the printer's sale permission answer to one K04 result; the wording depends on
            // the permission and, for a wrong interface, on the protocol.
            switch (s.SalePermission)
            {
                case SalePermission.Allowed:
                    r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Ok,
                        s.ActivePort is null ? "Drukarka pozwala sprzedawać przez to połączenie." : $"Drukarka pozwala sprzedawać przez to połączenie ({s.ActivePort}).",
                        Details: szczegol));
                    break;
                case SalePermission.WrongInterface:
                    // Novitus is connected to its auxiliary port (an error), POSNET has no
                    // computer port set for this link (a warning, with the IP port added for
                    // network links), and other protocols sell only on the link that opened the
                    // first receipt after power-on.
                    if (s.Protocol == PrinterProtocol.NOVITUS)
                        r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Error,
                            "Program jest podłączony do portu pomocniczego drukarki (PC2). Przez niego drukarka tylko odpowiada na pytania — paragonów nie wystawi.",
                            "W menu drukarki: Ustawienia → Konfiguracja → Połączenia → Ustawienia portów → PC → wybierz połączenie, którym łączy się program (sieć albo USB).",
                            Details: szczegol));
                    else if (s.Protocol == PrinterProtocol.POSNET)
                        r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Warning,
                            $"Drukarka nie ma ustawionego portu komputera dla tego połączenia ({kabel}" + (ctx.Connection == ConnectionType.Ip ? $", port {ctx.IpPort}" : "") + ").",
                            "W menu drukarki sprawdź ustawienia portów komputera (PC1 / PC2) i numer portu sieciowego.", FixAction: null, Details: szczegol));
                    else
                        // drukarka odmówiła, bo tym połączeniem nie da się sprzedawać
                        r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Error,
                            $"Drukarka nie pozwala sprzedawać przez to połączenie ({kabel}). Sprzedaje tylko jednym połączeniem — tym, którym po włączeniu otwarto pierwszy paragon.",
                            "Wyłącz i włącz drukarkę, a potem pozwól programowi wystawić pierwszy paragon. Jeśli używasz kilku połączeń (np. kasa przez USB i program przez sieć), ustaw w menu drukarki, którym ma sprzedawać. Dwa komputery w sieci nie sprzedają na zmianę — paragony wystawia ten, który zrobił to pierwszy po włączeniu drukarki.",
                            Details: szczegol));
                    break;
                case SalePermission.OtherInterfaceTransaction:
                    r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Warning,
                        "Na drukarce jest otwarty paragon z innego połączenia.",
                        "Dokończ albo anuluj paragon w programie, który go otworzył.", Details: szczegol));
                    break;
                // Carries the daily-report fix action; DailyReport returns early for this same
                // permission so the message appears only once.
                case SalePermission.DailyReportRequired:
                    r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Error, DailyReportNeeded,
                        "Kliknij „Drukuj raport dobowy”.", "daily-report", szczegol));
                    break;
                case SalePermission.Refused:
                    r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Error,
                        string.IsNullOrEmpty(s.SalePermissionText)
                            ? "Drukarka odmawia sprzedaży przez to połączenie."
                            : "Drukarka odmawia sprzedaży: " + s.SalePermissionText + ".",
                        "Sprawdź komunikat na wyświetlaczu drukarki.", FixAction: null, Details: szczegol));
                    break;
                // Covers every permission not listed above; only Novitus with a non-empty active
                // port gets an Info line, and all other cases add nothing.
                default:
                    // Bez rozstrzygnięcia o sprzedaży podajemy przynajmniej port, który drukarka zgłasza jako bieżący.
                    if (s.Protocol == PrinterProtocol.NOVITUS && s.ActivePort is { Length: > 0 })
                        r.Add(new("K04", "Połączenie", "Sprzedaż przez to połączenie", CheckSeverity.Info,
                            $"Program jest podłączony do portu drukarki „{s.ActivePort}”.", Details: szczegol));
                    break;
            }
        }

        // Independent of the K04 result, so it can appear alongside any of them.
        if (s.OtherInterfaceHoldsTransaction == true)
            r.Add(new("K22", "Połączenie", "Inny program na drukarce", CheckSeverity.Warning,
                "Inny program trzyma właśnie transakcję na drukarce.",
                "Zamknij inne programy sprzedażowe korzystające z tej drukarki albo dokończ w nich paragon."));
    }

    // ---------- K11 + K12: sieć ----------

    static void NetworkChecks(List<CheckResult> r, PrinterDiagnosticsSnapshot s, HostNetworkInfo host, PrinterCheckContext ctx, DateTimeOffset now)
    {
        // The network settings read from the printer; null when the printer did not report them.
        var net = s.Network;
        // Start of this method's results; used below to look only at what network rules added now.
        int before = r.Count;

        // Missing settings give only an Info entry, and the host comparison below is skipped as
        // well.
        if (net is null)
            r.Add(new("K11", "Sieć drukarki", "Ustawienia sieci drukarki", CheckSeverity.Info, "Drukarka nie podała ustawień sieci."));
        else
            PrinterNetworkRules(r, s, net, host, ctx);

        // Porównanie z siecią komputera ma sens tylko przy połączeniu sieciowym.
        if (ctx.Connection == ConnectionType.Ip && net is not null)
        {
            // Uses the address, mask and gateway the printer actually works with, not just what is
            // configured.
            var (ip, mask, gw) = Effective(s, net);
            var dns = new[] { net.Dns1, net.Dns2 }.Select(Ipv4Net.Normalize)
                .Where(d => d is not null && d != "0.0.0.0").Cast<string>().ToList();
            HostVsPrinterNetwork(r, host, ctx, ip, mask, gw, dns, net.Dhcp, fromSettingsOnly: false);
        }
        // True when any of the listed rule ids, or a gateway mismatch, was added as a warning or
        // error; subnet, mask and conflict results do not count. The prefix test also matches ids
        // that only start with a listed prefix.
        bool sieciowyProblem = r.Skip(before).Any(x => x.Severity is CheckSeverity.Error or CheckSeverity.Warning
            && (x.Id.StartsWith("K11-R1", StringComparison.Ordinal) || x.Id.StartsWith("K11-R2", StringComparison.Ordinal)
             || x.Id.StartsWith("K11-R3", StringComparison.Ordinal) || x.Id.StartsWith("K11-R6", StringComparison.Ordinal)
             || x.Id.StartsWith("K11-R7", StringComparison.Ordinal) || x.Id.StartsWith("K11-R8", StringComparison.Ordinal)
             || x.Id.StartsWith("K11-R10", StringComparison.Ordinal) || x.Id == "K12-GW"));

        // Runs after all network rules so the Internet message can point to the gateway or DNS
        // problems listed above it.
        Internet(r, s, now, sieciowyProblem);
    }

    /// <summary>Adres, maska i brama, których drukarka używa: przy stałych ustawieniach — wpisane, przy DHCP — przede wszystkim pobrane z sieci.</summary>
    static (string? Ip, string? Mask, string? Gateway) Effective(PrinterDiagnosticsSnapshot s, NetworkConfig net)
    {
        // Fixed settings: the configured address, falling back to the current address only when
        // none is set. An unparsable mask keeps its raw text, and an unset mask or gateway becomes
        // null.
        if (!net.Dhcp)
        {
            string? ip = Ipv4Net.IsUnset(net.IpAddress) ? Ipv4Net.Normalize(s.CurrentIp) : Ipv4Net.Normalize(net.IpAddress);
            string? mask = Ipv4Net.IsUnset(net.SubnetMask) ? null : Ipv4Net.Normalize(net.SubnetMask) ?? net.SubnetMask;
            string? gw = Ipv4Net.IsUnset(net.Gateway) ? null : Ipv4Net.Normalize(net.Gateway);
            return (ip, mask, gw);
        }
        // DHCP: each value comes from what the printer currently uses, falling back to the
        // configured value when the current one is unset.
        return (CurrentOrStatic(net.IpAddress, s.CurrentIp), CurrentOrStatic(net.SubnetMask, s.CurrentMask), CurrentOrStatic(net.Gateway, s.CurrentGateway));
    }

    /// <summary>
    /// A dash for an unset address; otherwise the normalized form, or the raw text when it cannot
    /// be normalized.
    /// </summary>
    static string Show(string? ip) => Ipv4Net.IsUnset(ip) ? "-" : Ipv4Net.Normalize(ip) ?? ip!;

    /// <summary>Karta komputera, której sieć zawiera adres drukarki.</summary>
    static HostAdapter? MatchingAdapter(HostNetworkInfo host, string printerIp)
    {
        if (!Ipv4Net.TryParse(printerIp, out var addr)) return null;
        return host.Adapters.FirstOrDefault(a =>
            Ipv4Net.TryParse(a.Ip, out var ip) && Ipv4Net.TryParse(a.Mask, out var mask)
            && Ipv4Net.IsUsableMask(mask) && Ipv4Net.SameSubnet(ip, addr, mask));
    }

    // ---------- K12: sieć drukarki i komputera ----------

    static void HostVsPrinterNetwork(List<CheckResult> r, HostNetworkInfo host, PrinterCheckContext ctx,
        string? printerIp, string? printerMask, string? printerGateway, IReadOnlyList<string>? printerDns,
        bool dhcp, bool fromSettingsOnly)
    {
        // With no adapters or an unparsable printer address, nothing is compared and no K12 entry
        // is added.
        if (host.Adapters.Count == 0 || !Ipv4Net.TryParse(printerIp, out var addr)) return;

        // Distinct adapter addresses for the message; the full details list every adapter with
        // mask, gateways and DNS.
        string komputer = string.Join(", ", host.Adapters.Select(a => a.Ip).Distinct());
        string? szczegolyKomputera = "komputer: " + string.Join("; ", host.Adapters.Select(a =>
            $"{a.Name} {a.Ip}/{a.Mask} brama {string.Join(",", a.Gateways)} DNS {string.Join(",", a.Dns)}"));

        // Adres drukarki równy adresowi komputera albo bramy to konflikt adresów.
        if (host.Adapters.Any(a => Ipv4Net.Normalize(a.Ip) == printerIp)
            || host.Adapters.Any(a => a.Gateways.Select(Ipv4Net.Normalize).Contains(printerIp)))
        {
            // A conflict ends the comparison: the gateway, mask and DNS checks are not run.
            r.Add(new("K12-CONFLICT", "Sieć drukarki", "Sieć drukarki i komputera", CheckSeverity.Error,
                "Drukarka ma ten sam adres (" + printerIp + ") co komputer albo router — konflikt adresów.",
                "Ustaw w drukarce inny, wolny adres z tej sieci.", Details: szczegolyKomputera));
            return;
        }

        // Without an adapter in the same subnet the printer is reachable only through a router,
        // which gives a warning and ends the comparison.
        var match = MatchingAdapter(host, printerIp);
        if (match is null)
        {
            r.Add(new("K12-SUBNET", "Sieć drukarki", "Sieć drukarki i komputera", CheckSeverity.Warning,
                $"Drukarka{(fromSettingsOnly ? " (adres z ustawień programu)" : "")} jest w innej sieci niż komputer " +
                $"(komputer: {komputer}, drukarka: {printerIp}). Działa tylko przez router — zwykle to pomyłka w adresie.",
                "Sprawdź adres drukarki w programie i w menu drukarki — powinien zaczynać się tak jak adres komputera.", Details: szczegolyKomputera));
            return;
        }
        // Settings-only mode (no answer from the printer) stops after the subnet check because
        // gateway, mask and DNS were not read from the printer.
        if (fromSettingsOnly) return;     // dalsze reguły wymagają ustawień odczytanych z drukarki

        // Start of the gateway, mask and DNS results, where the Ok summary is inserted when none
        // of them is a problem.
        int before = r.Count;
        // Compared only when both sides know a gateway; the printer's gateway may match any of the
        // adapter's gateways, and the message suggests the first one.
        if (printerGateway is not null && match.Gateways.Count > 0)
        {
            var komputery = match.Gateways.Select(Ipv4Net.Normalize).ToList();
            if (!komputery.Contains(printerGateway))
                r.Add(new("K12-GW", "Sieć drukarki", "Brama drukarki i komputera", CheckSeverity.Warning,
                    $"Drukarka ma inną bramę ({printerGateway}) niż komputer ({match.Gateways[0]}). Jeśli komputer ma Internet, wpisz w drukarce bramę {match.Gateways[0]}.",
                    "Popraw bramę w sekcji „Sieć drukarki” albo w menu drukarki.", Details: szczegolyKomputera));
        }
        // Both masks are normalized first; if either cannot be normalized, no mask result is
        // added.
        if (printerMask is not null && Ipv4Net.Normalize(match.Mask) is { } mask && Ipv4Net.Normalize(printerMask) is { } pm && mask != pm)
            r.Add(new("K12-MASK", "Sieć drukarki", "Maska drukarki i komputera", CheckSeverity.Warning,
                $"Drukarka ma inną maskę sieci ({pm}) niż komputer ({mask}).",
                "Wpisz w drukarce maskę " + mask + ".", Details: szczegolyKomputera));
        // Only for fixed settings, because DHCP supplies DNS; the entry is Info when none of the
        // printer's servers is among the adapter's servers.
        if (!dhcp && printerDns is { Count: > 0 } && match.Dns.Count > 0
            && !printerDns.Any(d => match.Dns.Select(Ipv4Net.Normalize).Contains(d)))
            r.Add(new("K12-DNS", "Sieć drukarki", "DNS drukarki i komputera", CheckSeverity.Info,
                $"Drukarka używa innego serwera DNS ({string.Join(", ", printerDns)}) niż komputer ({string.Join(", ", match.Dns)}) — to zwykle nie jest problem.",
                Details: szczegolyKomputera));

        // The DNS Info entry does not block the Ok summary; inserting at the start index keeps Ok
        // ahead of that Info line.
        if (!r.Skip(before).Any(x => x.Severity is CheckSeverity.Error or CheckSeverity.Warning))
            r.Insert(before, new("K12", "Sieć drukarki", "Sieć drukarki i komputera", CheckSeverity.Ok,
                printerGateway is null
                    ? "Drukarka i komputer są w tej samej sieci."
                    : "Drukarka i komputer są w tej samej sieci i mają tę samą bramę.",
                Details: szczegolyKomputera));
    }

    // ---------- K13: Internet w drukarce ----------

    static void Internet(List<CheckResult> r, PrinterDiagnosticsSnapshot s, DateTimeOffset now, bool sieciowyProblem)
    {
        // Extra cause added to every Internet problem message when network warnings or errors were
        // found earlier.
        string drugaPrzyczyna = sieciowyProblem ? " Najbardziej prawdopodobna przyczyna: ustawienia bramy albo DNS opisane wyżej." : "";
        string popraw = "Sprawdź bramę i DNS (wyżej) oraz kabel sieciowy drukarki.";

        // ELZAB reports Internet state as flags instead of a last-connection time, so it has its
        // own rules and returns afterwards.
        if (s.Protocol == PrinterProtocol.ELZAB)
        {
            // The Ok line is added only if none of the three ELZAB checks found a problem.
            int przed = r.Count;
            if (s.InternetAvailable == false)
                r.Add(new("K13", "Sieć drukarki", "Internet w drukarce", CheckSeverity.Error,
                    "Drukarka nie ma połączenia z Internetem." + drugaPrzyczyna, popraw));
            if (s.RepositoryOverdue == true)
                r.Add(new("K13-REPO", "Sieć drukarki", "Dane do Ministerstwa Finansów", CheckSeverity.Error,
                    "Drukarka za długo nie wysłała danych do Ministerstwa Finansów." + drugaPrzyczyna, popraw));
            if (s.ProducerServerInitialized == false)
                r.Add(new("K13-PROD", "Sieć drukarki", "Serwer producenta drukarki", CheckSeverity.Warning,
                    "Drukarka nie jest zarejestrowana na serwerze producenta.",
                    "Skontaktuj się z serwisem drukarki."));
            // Also requires Internet to be reported as available; an unknown state gives no K13
            // entry at all.
            if (r.Count == przed && s.InternetAvailable == true)
                r.Add(new("K13", "Sieć drukarki", "Internet w drukarce", CheckSeverity.Ok,
                    "Drukarka ma połączenie z Internetem."));
            return;
        }
        // Other protocols are graded on the time of the last successful repository connection;
        // without one, no K13 entry is added.
        if (s.RepositoryLastOk is not { } ostatni) return;

        // Age of the last success; for example, 3 days is 72 hours, which is above 48 and gives a
        // warning, while 8 days gives an error.
        var wiek = now - ostatni;
        // Shown in local time with a fixed format so it does not depend on the current culture.
        var kiedy = ostatni.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        var szczegol = "ostatnie udane połączenie z repozytorium: " + kiedy;
        if (wiek > RepositoryError)
            r.Add(new("K13", "Sieć drukarki", "Internet w drukarce", CheckSeverity.Error,
                $"Drukarka od {(int)wiek.TotalDays} dni nie połączyła się z Ministerstwem Finansów — prawdopodobnie nie ma dostępu do Internetu." + drugaPrzyczyna,
                popraw, FixAction: null, Details: szczegol));
        else if (wiek > RepositoryWarn)
            r.Add(new("K13", "Sieć drukarki", "Internet w drukarce", CheckSeverity.Warning,
                $"Drukarka od {(int)wiek.TotalHours} godzin nie połączyła się z Ministerstwem Finansów." + drugaPrzyczyna, popraw, FixAction: null, Details: szczegol));
        else if (s.RepositoryLastResultOk == false)
            r.Add(new("K13", "Sieć drukarki", "Internet w drukarce", CheckSeverity.Warning,
                "Ostatnia próba połączenia drukarki z Ministerstwem Finansów się nie udała." + drugaPrzyczyna, popraw, FixAction: null, Details: szczegol));
        else
            r.Add(new("K13", "Sieć drukarki", "Internet w drukarce", CheckSeverity.Ok,
                "Drukarka łączy się z Internetem (ostatnio " + kiedy + ").", Details: szczegol));
    }

    // ---------- K14 + K15 + K17 ----------

    static void EparagonChecks(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // Licencja na wydruki papierowe nie używa e-paragonów ani serwera.
        if (ctx.PaperOnly)
        {
            // With a paper-only licence, e-receipts, the server address and pending documents are
            // all skipped.
            r.Add(new("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Skipped, SkippedPaperOnly));
            return;
        }

        // What the program uses and what the printer reports; the printer value may be unknown.
        bool program = ctx.EparagonActiveInProgram;
        bool? drukarka = s.EparagonEnabled;

        // An unknown printer setting gives Info and no server check, but pending documents are
        // still checked when the program uses e-receipts.
        if (drukarka is null)
            r.Add(new("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Info, "Drukarka nie podała ustawień e-paragonów."));
        else if (program && drukarka == false)
        {
            // ELZAB cannot fix this by settings, so it has no fix action; other printers get
            // send-settings. Returning skips the server and pending-document checks.
            r.Add(s.Protocol == PrinterProtocol.ELZAB
                ? new CheckResult("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Error, "Program wysyła e-paragony, ale ta drukarka ich nie obsługuje.", "Wyłącz e-paragony w ustawieniach programu albo zaktualizuj drukarkę w serwisie.")
                : new CheckResult("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Error, "Program wysyła e-paragony, ale drukarka ma je wyłączone.", "Kliknij „Wyślij ustawienia do drukarki”.", "send-settings"));
            return;
        }
        else if (!program && drukarka == true)
            r.Add(new("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Info, "Drukarka ma włączone e-paragony, program ich nie używa."));
        else if (!program)
        {
            // Both sides off: nothing else to check for e-receipts.
            r.Add(new("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Info, "E-paragony są wyłączone w programie."));
            return;
        }
        else if (s.Protocol == PrinterProtocol.NOVITUS && (s.EparagonMode == "0" || s.EparagonMode == "2"))
            r.Add(new("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Warning,
                "Drukarka drukuje paragony na papierze zamiast tylko wysyłać e-paragony.",
                "Kliknij „Wyślij ustawienia do drukarki”.", "send-settings", Details: "tryb " + s.EparagonMode));
        else
            r.Add(new("K14", "E-paragony", "E-paragony w drukarce", CheckSeverity.Ok, "E-paragony są włączone w drukarce."));

        // ELZAB gets no server address check; the address is compared only when both sides use
        // e-receipts.
        if (program && drukarka == true && s.Protocol != PrinterProtocol.ELZAB)
            ServerAddress(r, s, ctx);

        // Reached only when the printer setting is unknown, or one side or both use e-receipts.
        if ((drukarka == true) || program)
            PendingDocuments(r, s, ctx);
    }

    static void ServerAddress(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // URLs are compared after trimming, removing trailing slashes and lower-casing; empty text
        // becomes null.
        var w = NormalizeUrl(s.EparagonServer);
        var oczekiwany = NormalizeUrl(ctx.ExpectedEparagonServer);
        var alternatywny = NormalizeUrl(ctx.AlternativeEparagonServer);
        // Details show both addresses with the licence token masked.
        string szczegol = $"w drukarce: {MaskUrl(s.EparagonServer)}; oczekiwany: {MaskUrl(ctx.ExpectedEparagonServer)}";

        // Without an expected address there is nothing to compare, so no K15 entry is added.
        if (oczekiwany is null)
        {
            return;
        }
        if (w is null)
        {
            r.Add(new("K15", "E-paragony", "Adres serwera e-paragonów", CheckSeverity.Error,
                "Drukarka nie ma wpisanego adresu serwera e-paragonów.",
                "Kliknij „Wyślij ustawienia do drukarki”.", "send-settings", szczegol));
            return;
        }
        if (w == oczekiwany)
        {
            r.Add(new("K15", "E-paragony", "Adres serwera e-paragonów", CheckSeverity.Ok,
                "Drukarka wysyła e-paragony na nasz serwer, na tę licencję.", Details: szczegol));
            return;
        }
        if (alternatywny is not null && w == alternatywny)
        {
            // The switch tells which server the program expects; when it is off, the printer using
            // the alternative address is on the backup server while the program expects the main
            // one.
            bool wlaczony = !ctx.BackupServerSwitchOn;
            r.Add(new("K15", "E-paragony", "Adres serwera e-paragonów", CheckSeverity.Warning,
                wlaczony
                    ? "Drukarka wysyła e-paragony na serwer awaryjny, a program oczekuje serwera głównego."
                    : "Drukarka wysyła e-paragony na serwer główny, a program oczekuje serwera awaryjnego.",
                "Kliknij „Wyślij ustawienia do drukarki”.", "send-settings", szczegol));
            return;
        }

        // Same host as our servers but a different URL (for example another token in the path)
        // means another licence; any other host is a foreign server.
        var host = HostOf(w);
        // Hosts of our two known addresses; an address that is not absolute gives no host and is
        // left out.
        var cudze = new[] { HostOf(oczekiwany), HostOf(alternatywny) }.Where(h => h is not null).ToList();
        if (host is not null && cudze.Contains(host))
            r.Add(new("K15", "E-paragony", "Adres serwera e-paragonów", CheckSeverity.Error,
                "Drukarka wysyła e-paragony na inną licencję — klienci mogą nie dostać e-paragonu, a zużycie liczy się komuś innemu.",
                "Kliknij „Wyślij ustawienia do drukarki”.", "send-settings", szczegol));
        else
            r.Add(new("K15", "E-paragony", "Adres serwera e-paragonów", CheckSeverity.Error,
                $"Drukarka wysyła e-paragony na obcy serwer ({host ?? "nieczytelny adres"}).",
                "Kliknij „Wyślij ustawienia do drukarki”.", "send-settings", szczegol));
    }

    static void PendingDocuments(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // Start of this method's results, for the Ok insert below; missing counters show as "-" in
        // the details.
        int before = r.Count;
        string szczegol = $"oczekujące {s.EdocPending?.ToString(CultureInfo.InvariantCulture) ?? "-"}, " +
                          $"nieudane {s.EdocFailed?.ToString(CultureInfo.InvariantCulture) ?? "-"}, " +
                          $"wolne miejsce {s.EdocFree?.ToString(CultureInfo.InvariantCulture) ?? "-"}";

        switch (s.Protocol)
        {
            case PrinterProtocol.NOVITUS:
            case PrinterProtocol.POSNET:
                // Novitus and POSNET report their own counters: free space, pending, last-deferred
                // and failed.
                if (s.EdocFree is { } wolne && wolne < EdocFreeError)
                    r.Add(new("K17-FULL", "E-paragony", "Pamięć e-paragonów w drukarce", CheckSeverity.Error, "Pamięć e-paragonów w drukarce jest prawie pełna.", "Sprawdź Internet w drukarce (bramę i DNS) — drukarka wyśle zaległe e-paragony i zwolni miejsce.", Details: szczegol));
                if (s.EdocPending is { } czeka && czeka > 0)
                    r.Add(new("K17", "E-paragony", "E-paragony czekające na wysłanie", CheckSeverity.Warning,
                        $"{czeka} e-paragonów czeka w drukarce na wysłanie.",
                        "Sprawdź Internet w drukarce (bramę i DNS); drukarka ponowi wysyłkę sama.", Details: szczegol));
                if (s.LastEparagonDeferred == true)
                    r.Add(new("K17-LAST", "E-paragony", "Ostatni e-paragon", CheckSeverity.Warning,
                        "Ostatni e-paragon nie poszedł od razu — drukarka ponowi wysyłkę.", "Sprawdź Internet w drukarce.", Details: szczegol));
                // Failed sends are history only, so Info; the wording picks the singular or plural
                // form from n.
                if (s.EdocFailed is { } n && n > 0)
                    r.Add(new("K17-FAILED", "E-paragony", "Nieudane wysyłki", CheckSeverity.Info,
                        $"W historii drukarki {PrinterCheckReport.Plural(n, "jest 1 e-paragon, którego", $"są {n} e-paragony, których", $"jest {n} e-paragonów, których")} nie udało się wysłać.",
                        Details: szczegol));
                break;
            case PrinterProtocol.ELZAB:
                // Dla tej drukarki oczekujące e-paragony liczy program.
                if (ctx.PendingElzabJwsCount is { } ile && ile > 0) {
                    r.Add(new("K17", "E-paragony", "E-paragony czekające na wysłanie", CheckSeverity.Warning,
                        $"{ile} paragonów czeka na pobranie e-paragonu z drukarki.",
                        "Program pobiera je automatycznie co minutę; jeśli liczba nie maleje — sprawdź połączenie z drukarką.",
                        Details: $"czeka dłużej niż 10 min: {ile}"));
                }                break;
        }
        // When this method added nothing, or only Ok or Info entries, an Ok "nothing waiting" line
        // goes in front of them; this includes protocols with no branch above.
        if (r.Skip(before).All(x => x.Severity is CheckSeverity.Ok or CheckSeverity.Info))
            r.Insert(before, new("K17", "E-paragony", "E-paragony czekające na wysłanie", CheckSeverity.Ok,
                "Nic nie czeka na wysłanie.", Details: szczegol));
    }

    internal static string? NormalizeUrl(string? url)
    {
        var u = url?.Trim().TrimEnd('/');
        return string.IsNullOrEmpty(u) ? null : u.ToLowerInvariant();
    }

    /// <summary>
    /// Host of an absolute URL in lower case; anything Uri cannot parse as absolute gives null.
    /// </summary>
    static string? HostOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : null;

    /// <summary>Token licencji jest sekretem, nie idzie do logu ani na ekran. Widać serwer i ostatnie znaki tokenu.</summary>
    public static string MaskUrl(string? url)
    {
        // Missing or empty address is shown as a dash.
        if (string.IsNullOrEmpty(url)) return "-";
        // Replaces the token after "/api/printer/" with an ellipsis and its last four characters;
        // for example "abcdef123" becomes "…f123". Tokens of four characters or fewer are kept
        // whole, and every match in the string is masked.
        return System.Text.RegularExpressions.Regex.Replace(url, @"(/api/printer/)([A-Za-z0-9_\-]+)",
            m => m.Groups[1].Value + "…" + (m.Groups[2].Value.Length <= 4 ? m.Groups[2].Value : m.Groups[2].Value[^4..]));
    }

    // ---------- K05 ----------

    static void Readiness(List<CheckResult> r, PrinterDiagnosticsSnapshot s)
    {
        // A mechanism error takes precedence over the menu or key-wait state, so at most one K05
        // error is added; the queue warning is independent.
        int before = r.Count;
        if (s.MechanismError == true)
            r.Add(new("K05", "Stan drukarki", "Gotowość drukarki", CheckSeverity.Error,
                "Drukarka zgłasza błąd mechanizmu.", "Sprawdź komunikat na wyświetlaczu drukarki; jeśli nie znika po wyłączeniu i włączeniu — serwis."));
        else if (s.MenuOpen == true || s.WaitingForUser == true)
            r.Add(new("K05", "Stan drukarki", "Gotowość drukarki", CheckSeverity.Error,
                "Na drukarce jest otwarte menu albo drukarka czeka na klawisz.",
                "Wyjdź z menu na wyświetlaczu drukarki (klawisz C / Esc)."));
        if (s.QueueEmpty == false)
            r.Add(new("K05-QUEUE", "Stan drukarki", "Gotowość drukarki", CheckSeverity.Warning,
                "Drukarka ma jeszcze polecenia w kolejce.", "Spróbuj sprawdzić ponownie za chwilę."));
        // Ok only when nothing was added and either the menu or mechanism state is known; the
        // key-wait or queue state alone does not give Ok.
        if (r.Count == before && (s.MenuOpen is not null || s.MechanismError is not null))
            r.Add(new("K05", "Stan drukarki", "Gotowość drukarki", CheckSeverity.Ok, "Drukarka jest gotowa do pracy."));
    }

    // ---------- K06 ----------

    static void Transaction(List<CheckResult> r, PrinterDiagnosticsSnapshot s)
    {
        // An unknown transaction state adds no K06 entry.
        if (s.TransactionOpen == true)
            r.Add(new("K06", "Stan drukarki", "Niezakończony paragon", CheckSeverity.Warning,
                "W drukarce jest niezakończony paragon.",
                "Jeśli nikt teraz nie sprzedaje na tej drukarce — kliknij „Anuluj otwartą transakcję”.", "cancel-transaction"));
        else if (s.TransactionOpen == false)
            r.Add(new("K06", "Stan drukarki", "Niezakończony paragon", CheckSeverity.Ok, "Brak niezakończonego paragonu."));
    }

    // ---------- K07 + K07-MECH ----------

    /// <summary>
    /// Brak papieru albo otwarta pokrywa to błąd, gdy paragony drukują się na papierze; przy samych
    /// e-paragonach — ostrzeżenie, bo nie wydrukuje się raport dobowy ani paragon awaryjny.
    /// </summary>
    static void Paper(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // Paper is required for receipts when the licence is paper-only, the program does not use
        // e-receipts, or a Novitus printer is in mode "0" or "2"; otherwise only the daily report
        // and emergency receipts need paper.
        bool wFiskalnych = ctx.PaperOnly || !ctx.EparagonActiveInProgram
            || (s.Protocol == PrinterProtocol.NOVITUS && s.EparagonMode is "0" or "2");
        int before = r.Count;

        if (s.PaperOut == true || s.CoverOpen == true)
        {
            // Names the exact cause; both flags together get a combined text, and a cover or head
            // problem alone gets the third text.
            string co = s.PaperOut == true && s.CoverOpen == true ? "Brak papieru i otwarta pokrywa"
                      : s.PaperOut == true                        ? "Brak papieru w drukarce"
                                                                 : "Otwarta pokrywa albo podniesiona głowica drukarki";
            r.Add(wFiskalnych
                ? new("K07", "Stan drukarki", "Papier i pokrywa", CheckSeverity.Error, co + " — paragony się nie wydrukują.", "Włóż papier / zamknij pokrywę.")
                : new("K07", "Stan drukarki", "Papier i pokrywa", CheckSeverity.Warning, co + " — raport dobowy i paragony awaryjne się nie wydrukują.", "Włóż papier / zamknij pokrywę."));
        }
        else if (s.PaperNearEnd == true)
            r.Add(new("K07", "Stan drukarki", "Papier i pokrywa", CheckSeverity.Warning,
                "Papier w drukarce się kończy.", "Przygotuj nową rolkę papieru."));

        // Zero means no mechanism problem; 7 is graded as a warning and every other non-zero code
        // as an error, with unlisted codes getting a general description.
        if (s.MechanismStatusCode is { } kod && kod != 0)
        {
            string opis = kod switch
            {
                2 => "brak dostępu do mechanizmu drukującego",
                6 => "nieodpowiednia temperatura albo zasilanie",
                7 => "chwilowy zanik zasilania",
                8 => "błąd obcinacza papieru",
                9 => "błąd zasilacza",
                _ => "problem z mechanizmem drukującym",
            };
            r.Add(new("K07-MECH", "Stan drukarki", "Mechanizm drukujący", kod == 7 ? CheckSeverity.Warning : CheckSeverity.Error,
                "Drukarka zgłasza: " + opis + ".",
                "Sprawdź komunikat na wyświetlaczu drukarki; jeśli nie znika po wyłączeniu i włączeniu — serwis.",
                Details: $"kod {kod}"));
        }
        // Ok only when nothing was added and paper or mechanism state is known; the cover state
        // alone does not give Ok.
        if (r.Count == before && (s.PaperOut is not null || s.PaperNearEnd is not null || s.MechanismStatusCode is not null))
            r.Add(new("K07", "Stan drukarki", "Papier i pokrywa", CheckSeverity.Ok, "Papier i pokrywa w porządku."));
    }

    // ---------- K08 ----------

    static void Mode(List<CheckResult> r, PrinterDiagnosticsSnapshot s)
    {
        int before = r.Count;
        // Non-fiscal and training modes share one error; the blocking flags and the service or
        // memory flags each add their own entry.
        if (s.FiscalMode == false || s.TrainingMode == true)
            r.Add(new("K08", "Stan drukarki", "Tryb pracy drukarki", CheckSeverity.Error, "Drukarka nie jest w trybie fiskalnym — paragony nie są prawdziwymi paragonami.", "Skontaktuj się z serwisem drukarki."));
        if (s.ReadOnlyMode == true || s.SaleBlocked == true || s.NoFiscalMemory == true)
            r.Add(new("K08-BLOCK", "Stan drukarki", "Tryb pracy drukarki", CheckSeverity.Error, "Drukarka zablokowała sprzedaż (tryb tylko do odczytu).",
                "Odczytaj komunikat na wyświetlaczu; najczęściej wymaga to serwisu."));
        if (s.ServiceJumper == true)
            r.Add(new("K08-SERVICE", "Stan drukarki", "Tryb pracy drukarki", CheckSeverity.Warning, "Drukarka jest w trybie serwisowym.", "Skontaktuj się z serwisem drukarki."));
        if (s.RamCleared == true)
            r.Add(new("K08-RAM", "Stan drukarki", "Tryb pracy drukarki", CheckSeverity.Warning, "Pamięć drukarki była kasowana.", "Sprawdź zegar i ustawienia drukarki."));
        // Ok only when no mode entry was added and at least one of the mode flags is known.
        if (r.Count == before && (s.FiscalMode is not null || s.TrainingMode is not null || s.SaleBlocked is not null || s.ReadOnlyMode is not null))
            r.Add(new("K08", "Stan drukarki", "Tryb pracy drukarki", CheckSeverity.Ok, "Drukarka pracuje w trybie fiskalnym."));
    }

    // ---------- K09: zegar ----------

    static void Clock(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx, DateTimeOffset now)
    {
        // Polish culture for date formatting in the clock details.
        var pl = CultureInfo.GetCultureInfo("pl-PL");

        // The computer-versus-server skew is judged by its absolute size; for example, -3 minutes
        // warns. A missing value means the server did not answer and gives a skipped entry.
        if (ctx.PcClockSkewVsServer is { } skew)
        {
            if (skew.Duration() > ClockWarn)
                r.Add(new("K09-PC", "Stan drukarki", "Zegar komputera", CheckSeverity.Warning,
                    "Zegar komputera jest przestawiony o " + Describe(skew.Duration()) + " względem serwera.",
                    "Włącz w Windows „Ustaw czas automatycznie” i zsynchronizuj zegar.",
                    Details: $"komputer − serwer: {skew.TotalSeconds:0} s"));
            else
                r.Add(new("K09-PC", "Stan drukarki", "Zegar komputera", CheckSeverity.Ok, "Zegar komputera jest zgodny z serwerem."));
        }
        else
            r.Add(new("K09-PC", "Stan drukarki", "Zegar komputera", CheckSeverity.Skipped, "Pominięto — serwer nie odpowiedział."));

        // No printer clock reading means no K09 entry.
        if (s.PrinterClock is not { } zegar) return;

        // When the printer's time carries a real offset, instants are compared; otherwise only the
        // wall-clock parts are compared, ignoring offsets. For example, printer 12:07 against
        // computer 12:00 gives +7 minutes.
        var roznica = (s.ClockHasOffset ? zegar - now : zegar.DateTime - now.DateTime);
        var bezw = roznica.Duration();
        // The printer time is shown as local wall-clock time in both cases, next to the computer
        // time.
        var szczegol = "drukarka: " + (s.ClockHasOffset ? zegar.ToLocalTime().DateTime : zegar.DateTime)
                                           .ToString("dd.MM.yyyy HH:mm:ss", pl)
                     + ", komputer: " + now.DateTime.ToString("dd.MM.yyyy HH:mm:ss", pl);

        if (bezw <= ClockWarn)
        {
            r.Add(new("K09", "Stan drukarki", "Zegar drukarki", CheckSeverity.Ok, "Zegar drukarki zgadza się z komputerem.", Details: szczegol));
            return;
        }
        // Adds the daylight-saving hint when the difference is within 2 minutes of exactly one
        // hour; for example, 61 minutes gets the hint and is an error because it exceeds 10
        // minutes.
        string czasLetni = (bezw - TimeSpan.FromHours(1)).Duration() <= ClockWarn ? " Wygląda na nieprzestawiony czas letni/zimowy." : "";
        // A positive difference means the printer's clock is ahead of the computer's.
        string kierunek = roznica > TimeSpan.Zero ? "do przodu" : "do tyłu";
        r.Add(new("K09", "Stan drukarki", "Zegar drukarki", bezw > ClockError ? CheckSeverity.Error : CheckSeverity.Warning,
            $"Zegar drukarki różni się od komputera o {Describe(bezw)} ({kierunek}).{czasLetni}",
            "Zegara drukarki fiskalnej nie zmienia się samemu — sprawdź najpierw zegar komputera; jeśli komputer ma dobry czas, zgłoś to serwisowi drukarki.",
            Details: szczegol));
    }

    /// <summary>
    /// Largest whole unit with truncation; for example, 90 minutes gives "1 godz. 30 min" and 26
    /// hours gives "1 dni".
    /// </summary>
    static string Describe(TimeSpan t)
    {
        if (t.TotalMinutes < 1) return $"{(int)t.TotalSeconds} s";
        if (t.TotalHours < 1) return $"{(int)t.TotalMinutes} min";
        if (t.TotalDays < 1) return $"{(int)t.TotalHours} godz. {t.Minutes} min";
        return $"{(int)t.TotalDays} dni";
    }

    // ---------- K10 ----------

    static void DailyReport(List<CheckResult> r, PrinterDiagnosticsSnapshot s)
    {
        // K04 już to oznajmia, powtarzanie w K10 to szum.
        if (s.SalePermission == SalePermission.DailyReportRequired) return;

        // An overdue daily report is the only K10 result; the monthly and last-date entries are
        // not added.
        if (s.DailyReportOverdue == true)
        {
            r.Add(new("K10", "Stan drukarki", "Raport dobowy", CheckSeverity.Error, DailyReportNeeded, "Kliknij „Drukuj raport dobowy”.", "daily-report"));
            return;
        }
        if (s.MonthlyReportDue == true)
            r.Add(new("K10-MONTH", "Stan drukarki", "Raport miesięczny", CheckSeverity.Warning,
                "Należy wykonać raport miesięczny.", "Wykonaj raport miesięczny z menu drukarki."));
        // The date of the last report is Info; without it, Ok is added only when the printer
        // explicitly says no report is due.
        if (s.LastDailyReportDate is { } kiedy)
            r.Add(new("K10", "Stan drukarki", "Raport dobowy", CheckSeverity.Info,
                "Ostatni raport dobowy: " + kiedy.ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture) + ".", Details: null));
        else if (s.DailyReportOverdue == false)
            r.Add(new("K10", "Stan drukarki", "Raport dobowy", CheckSeverity.Ok, "Drukarka nie wymaga raportu dobowego."));
    }

    // ---------- K18 ----------

    static void Encoding(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // An unknown code page state adds no K18 entry; the raw value goes into the details either
        // way.
        if (s.CodePageOk == false)
        {
            // A Novitus printer on port PC2 cannot have its encoding changed by the program, so
            // that case gets a manual hint and no fix action.
            bool aktyw = s.Protocol == PrinterProtocol.NOVITUS && s.ActivePort == "PC2";
            r.Add(new("K18", "Stan drukarki", "Polskie znaki", CheckSeverity.Warning,
                "Polskie znaki mogą drukować się źle — port drukarki nie ma ustawionego kodowania Windows 1250.",
                aktyw
                    ? "Ustaw kodowanie Windows 1250 dla portu PC2 w menu drukarki (z tego portu program nie może go zmienić)."
                    : "Kliknij „Ustaw kodowanie”.",
                aktyw ? null : "set-encoding",
                s.CodePageRaw));
        }
        else if (s.CodePageOk == true)
            r.Add(new("K18", "Stan drukarki", "Polskie znaki", CheckSeverity.Ok, "Kodowanie polskich znaków ustawione poprawnie.", Details: s.CodePageRaw));
    }

    // ---------- K24: program ----------

    static void Program(List<CheckResult> r, PrinterCheckContext ctx)
    {
        // Without a licence key only the key error is added; the server and backup entries are
        // skipped.
        if (!ctx.LicenseKeyPresent)
        {
            r.Add(new("K24-LICENSE", "Program", "Klucz licencyjny", CheckSeverity.Error,
                "Program nie ma wpisanego klucza licencyjnego.", "Wpisz klucz w sekcji „Klucz licencyjny” i kliknij „Sprawdź licencję”."));
            return;
        }

        // Bez e-paragonów program nie łączy się z serwerem.
        if (ctx.PaperOnly || !ctx.EparagonActiveInProgram) return;

        // Last connection time in local time; null when the program has never connected.
        string? kiedy = ctx.EparagonServerLastConnected is { } ost
            ? ost.ToLocalTime().ToString("dd.MM.yyyy HH:mm") : null;

        // An unknown connection state adds no K24 entry, and the last error goes into the details
        // of the warning.
        if (ctx.ProgramConnectedToEparagonServer == false)
            r.Add(new("K24", "Program", "Odbiór e-paragonów", CheckSeverity.Warning,
                (kiedy is null ? "Program nie może połączyć się z serwerem e-paragonów."
                               : "Program nie może połączyć się z serwerem e-paragonów (ostatnio połączony " + kiedy + ").") +
                " E-paragony z drukarki czekają na serwerze.", "Sprawdź Internet na tym komputerze. Program sam próbuje ponownie co 10 minut.", Details: ctx.EparagonServerLastError));
        else if (ctx.ProgramConnectedToEparagonServer == true)
            r.Add(new("K24", "Program", "Odbiór e-paragonów", CheckSeverity.Ok,
                (kiedy is null ? "Program odbiera e-paragony z serwera." : "Program odbiera e-paragony z serwera (ostatnio połączony " + kiedy + ").") +
                " Między paragonami łączy się co 10 minut, przy nowym paragonie od razu."));

        // Shown whenever the switch is on, whatever the server connection state.
        if (ctx.BackupServerSwitchOn)
            r.Add(new("K24-BACKUP", "Program", "Serwer awaryjny", CheckSeverity.Info,
                "E-paragony idą przez serwer awaryjny (włączony przełącznik)."));
    }

    // ---------- K23: szczegóły ----------

    static void Details(List<CheckResult> r, PrinterDiagnosticsSnapshot s, PrinterCheckContext ctx)
    {
        // Model and firmware are joined with a space, leaving out blank parts; when both are
        // missing no model entry is added.
        string model = string.Join(" ", new[] { s.Model, s.Firmware is null ? null : "(oprogramowanie " + s.Firmware + ")" }
            .Where(x => !string.IsNullOrWhiteSpace(x)));
        if (model.Length > 0)
            r.Add(new("K23-MODEL", "Szczegóły drukarki", "Model", CheckSeverity.Info, model));
        if (!string.IsNullOrWhiteSpace(s.UniqueNo))
            r.Add(new("K23-UNIQUE", "Szczegóły drukarki", "Numer unikatowy", CheckSeverity.Info, s.UniqueNo));
        if (!string.IsNullOrWhiteSpace(s.ActivePort))
            r.Add(new("K23-PORT", "Szczegóły drukarki", "Port drukarki", CheckSeverity.Info, s.ActivePort));
        if (!string.IsNullOrWhiteSpace(s.PortProtocolRaw))
            r.Add(new("K19", "Szczegóły drukarki", "Protokół portu", CheckSeverity.Info, s.PortProtocolRaw));
        // The USB driver type is shown only for serial or USB links.
        if (ctx.Connection == ConnectionType.SerialPort && !string.IsNullOrWhiteSpace(s.UsbDriverType))
            r.Add(new("K20", "Szczegóły drukarki", "Sterownik USB", CheckSeverity.Info, s.UsbDriverType));
    }

    // ---------- helpery ----------

    internal static string? CurrentOrStatic(string? stat, string? current) =>
        Ipv4Net.IsUnset(current) ? (Ipv4Net.IsUnset(stat) ? null : Ipv4Net.Normalize(stat)) : Ipv4Net.Normalize(current);
}
