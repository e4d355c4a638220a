using FenteBex.Printers.Models;
using FenteBex.Printers.Network;

namespace FenteBex.Printers.Diagnostics;

// K11: ustawienia sieci podane przez drukarkę — adres, maska, brama i DNS. Wiersze K11-R1…K11-R10;
// R1, R2, R3, R6, R7, R8 i R10 tłumaczą brak Internetu w drukarce.
public static partial class PrinterCheckEvaluator
{
    static void PrinterNetworkRules(List<CheckResult> r, PrinterDiagnosticsSnapshot s, NetworkConfig net, HostNetworkInfo host, PrinterCheckContext ctx)
    {
        const string Group = "Sieć drukarki", Title = "Ustawienia sieci drukarki";
        // Any row added below suppresses the final OK row, including the Info rows R5 and R9.
        int before = r.Count;
        var (ip, mask, gw) = Effective(s, net);
        string detail = $"IP {Show(ip)}, maska {Show(mask)}, brama {Show(gw)}, DNS {Show(net.Dns1)} / {Show(net.Dns2)}, DHCP {(net.Dhcp ? "tak" : "nie")}";
        // An address of 0 counts as no address at all.
        bool ipOk = Ipv4Net.TryParse(ip, out uint addr) && addr != 0;
        bool maskOk = Ipv4Net.TryParse(mask, out uint m) && Ipv4Net.IsUsableMask(m);

        if (!ipOk)
            r.Add(new("K11-R1", Group, Title, CheckSeverity.Error,
                net.Dhcp ? "Drukarka nie dostała adresu IP z sieci (DHCP)." : "Drukarka nie ma poprawnego adresu IP.",
                "Ustaw w menu drukarki adres IP z sieci komputera albo włącz DHCP.", Details: detail));
        // A missing mask raises no R2. It still sets maskOk to false, so R4, R6 and R7 are skipped
        // as well.
        if (mask is not null && !maskOk)
            r.Add(new("K11-R2", Group, Title, CheckSeverity.Error, $"Maska podsieci drukarki jest niepoprawna ({Show(mask)}).",
                "Ustaw maskę taką jak w komputerze (zwykle 255.255.255.0).", Details: detail));
        if (gw is null)
            r.Add(new("K11-R3", Group, Title, CheckSeverity.Warning, "Drukarka nie ma ustawionej bramy — nie wyjdzie do Internetu.",
                "Ustaw w drukarce bramę taką jak w komputerze (adres routera).", Details: detail));
        if (ipOk && maskOk && (addr & ~m) is var hostPart && (hostPart == 0 || hostPart == ~m))
            r.Add(new("K11-R4", Group, Title, CheckSeverity.Error, $"Adres {Show(ip)} jest adresem sieci albo rozgłoszeniowym — nie może go mieć urządzenie.",
                "Ustaw w drukarce inny adres z tej sieci.", Details: detail));
        if (net.Dhcp && Ipv4Net.IsUnset(s.CurrentIp) && !Ipv4Net.IsUnset(net.IpAddress))
            r.Add(new("K11-R5", Group, Title, CheckSeverity.Info, "Drukarka ma włączone DHCP, ale nie podała bieżącego adresu — pokazano adres z ustawień.",
                Details: detail));
        if (ipOk && maskOk && Ipv4Net.TryParse(gw, out uint gate))
        {
            // R7 is tested before R6 because a gateway equal to the printer's own address is
            // always in its subnet. Only one of the two is reported.
            if (gate == addr)
                r.Add(new("K11-R7", Group, Title, CheckSeverity.Error, "Brama drukarki jest równa jej własnemu adresowi.",
                    "Ustaw w drukarce bramę — adres routera, nie drukarki.", Details: detail));
            else if (!Ipv4Net.SameSubnet(addr, gate, m))
                r.Add(new("K11-R6", Group, Title, CheckSeverity.Error, $"Brama {Show(gw)} jest poza siecią drukarki.",
                    "Ustaw bramę z tej samej sieci co adres drukarki.", Details: detail));
        }
        var dns = new[] { net.Dns1, net.Dns2 }.Where(d => !Ipv4Net.IsUnset(d)).ToList();
        // An empty DNS list is flagged only when DHCP is off.
        if (dns.Count == 0 && !net.Dhcp)
            r.Add(new("K11-R8", Group, Title, CheckSeverity.Warning, "Drukarka nie ma ustawionego serwera DNS — nie znajdzie serwera e-paragonów.",
                "Ustaw DNS taki jak w komputerze albo 8.8.8.8.", Details: detail));
        if (dns.Count == 2 && Ipv4Net.Normalize(dns[0]) == Ipv4Net.Normalize(dns[1]))
            r.Add(new("K11-R9", Group, Title, CheckSeverity.Info, "Oba serwery DNS drukarki są takie same.", Details: detail));
        // Unset entries were already filtered out, so R10 fires only for a DNS entry that is set
        // but does not normalize.
        if (dns.Any(d => Ipv4Net.Normalize(d) is null))
            r.Add(new("K11-R10", Group, Title, CheckSeverity.Error, "Adres serwera DNS w drukarce jest niepoprawny.",
                "Popraw DNS w menu drukarki.", Details: detail));

        // Bez uwag — jeden wiersz OK na miejscu, w którym zaczęły się reguły.
        if (r.Count == before)
            r.Add(new("K11", Group, Title, CheckSeverity.Ok, $"Ustawienia sieci drukarki są poprawne ({Show(ip)}).", Details: detail));
    }
}
