/*
 * Renders the printer connection settings by building the render tree directly, in one of two
 * layouts chosen by Rows: setting rows with radio tiles for the type, or form fields with a select
 * for it. Both layouts edit the passed Details object in place through AddBinding, which assigns
 * the new value and then raises OnChanged. A type change also reloads the serial port list and may
 * preselect the only detected port. A serial type shows port and speed selects with hints and
 * returns early; any other type shows the IP address and port inputs. The detected ports live in
 * _ports, which is filled on initialization, on each refresh click and on each type change.
 */
using System.Globalization;
using FenteBex.Printers;
using FenteBex.MAUI.Shared.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Components;

/// <summary>
/// Pola konfiguracji połączenia z drukarką.
/// </summary>
public class PrinterConnectionFields : ComponentBase
{
    /// <summary>
    /// Dane połączenia, edytowane na miejscu.
    /// </summary>
    [Parameter, EditorRequired]
    public PrinterConnectionDetails Details { get; set; } = null!;

    /// <summary>
    /// Wołane po zmianie.
    /// </summary>
    [Parameter]
    public EventCallback OnChanged { get; set; }

    /// <summary>
    /// Wyświetla pola jako pary opisu i pola.
    /// </summary>
    [Parameter]
    public bool Rows { get; set; }

    /// <summary>
    /// Czy połączenie jest szeregowe, czyli drukarka podpięta kablem do portu COM.
    /// </summary>
    private bool IsSerial => Details.ConnectionType == ConnectionType.SerialPort;

    /// <summary>
    /// Checked at runtime on every access. It is true on Mac Catalyst or macOS, and there the
    /// serial section adds a hint about how USB printers are named.
    /// </summary>
    private static bool IsMac => OperatingSystem.IsMacCatalyst() || OperatingSystem.IsMacOS();
    /// <summary>
    /// Used by both layouts to narrow the connection type choices; see the filter inside the type
    /// loops.
    /// </summary>
    private static bool IsAndroid => OperatingSystem.IsAndroid();

    /// <summary>
    /// Prędkości portu szeregowego, jakie stosują drukarki fiskalne. Wartość spoza
    /// listy jest pokazywana osobno.
    /// </summary>
    public static readonly int[] Speeds = [9600, 19200, 38400, 57600, 115200];

    /// <summary>
    /// Detected port names. The field starts as an empty array, so the Length and Contains checks
    /// work before the first refresh. Each refresh replaces the whole array and never edits it in
    /// place.
    /// </summary>
    private string[] _ports = Array.Empty<string>();

    protected override void OnInitialized()
    {
        // Loads the ports once before the first render. After that the list changes only on a
        // refresh click or a type change.
        RefreshPorts();
    }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Both layouts emit the same element ids, such as printer-serial-port and printer-ip, so
        // exactly one of them is rendered.
        if (Rows)
        {
            BuildRowLayout(builder);
        }
        else
        {
            BuildFormLayout(builder);
        }
    }

    /// <summary>
    /// Emits the type tile group, then either the serial rows or the IP row. They never appear
    /// together, because the serial branch returns before the IP row.
    /// </summary>
    private void BuildRowLayout(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "sv-row");
        builder.AddAttribute(2, "id", "r-druk-polaczenie");
        builder.AddAttribute(3, "data-keys", "połączenie typ połączenia sieć lan wi-fi port com usb kabel");
        builder.AddMarkupContent(4, "<div class=\"sv-row-text\"><span class=\"sv-label\" id=\"lbl-druk-polaczenie\">Połączenie</span><span class=\"sv-desc\">Sieć, gdy drukarka ma kabel sieciowy albo Wi-Fi. Port COM lub USB, gdy jest podpięta kablem do komputera.</span></div>\r\n        ");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "sv-ctl");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "sv-seg");
        builder.AddAttribute(9, "role", "radiogroup");
        builder.AddAttribute(10, "aria-labelledby", "lbl-druk-polaczenie");
        foreach (var c in Enum.GetValues<ConnectionType>())
        {
            // On Android only Ip and the type already saved are offered, so a saved non-IP setting
            // keeps a matching tile instead of vanishing. Example: on Android with a serial type
            // saved, both tiles show; with Ip saved, only the network tile shows.
            if (!IsAndroid || c == ConnectionType.Ip || c == Details.ConnectionType)
            {
                // A per-iteration copy captured by the onchange lambda, so each tile passes its
                // own type.
                var t = c;
                // Ip gets the network id and label. Every other type shares the COM id and
                // label.
                var rid = t == ConnectionType.Ip ? "printer-connection-net" : "printer-connection-com";
                builder.OpenElement(11, "input");
                builder.AddAttribute(12, "type", "radio");
                builder.AddAttribute(13, "name", "printer-connection-type");
                builder.AddAttribute(14, "id", rid);
                // Blazor drops a boolean attribute whose value is false, so only the tile that
                // matches the saved type carries checked.
                builder.AddAttribute(15, "checked", Details.ConnectionType == t);
                // Picking a tile goes through SetTypeAsync, which assigns the type first and then
                // refreshes ports and notifies.
                builder.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, () => SetTypeAsync(t)));
                builder.CloseElement();
                builder.OpenElement(17, "label");
                builder.AddAttribute(18, "for", rid);
                builder.AddContent(19, t == ConnectionType.Ip ? "Sieć" : "Port COM lub USB");
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();

        // Reads the type as it stands at render time, so a type change re-renders straight into
        // the other branch.
        if (IsSerial)
        {
            builder.OpenElement(20, "div");
            builder.AddAttribute(21, "class", "sv-row");
            builder.AddAttribute(22, "id", "r-druk-com");
            builder.AddAttribute(23, "data-keys", "port com usb kabel szeregowy odśwież lista portów");
            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "sv-row-text");
            builder.AddMarkupContent(26, "<label class=\"sv-label\" for=\"printer-serial-port\">Port COM</label>\r\n                ");
            builder.AddMarkupContent(27, "<span class=\"sv-desc\">Drukarka podpięta kablem USB też pojawia się jako port COM.</span>");
            // Shown when the last refresh found no ports. It goes away after a refresh click that
            // finds one, because the click's event callback re-renders the component.
            if (_ports.Length == 0)
            {
                builder.AddMarkupContent(28, "<span class=\"sv-inline-warn\"><svg class=\"sv-i\"><use href=\"#i-alert\"></use></svg><span>Nie wykryto żadnego portu COM. Podłącz drukarkę kablem USB lub szeregowym i kliknij „Odśwież”.</span></span>");
            }
            if (IsMac)
            {
                builder.AddMarkupContent(29, "<span class=\"sv-inline-info\"><svg class=\"sv-i\"><use href=\"#i-info\"></use></svg><span>Na Macu drukarka na USB pokazuje się jako /dev/cu.usbmodem… albo /dev/cu.usbserial…</span></span>");
            }
            builder.CloseElement();
            builder.AddMarkupContent(30, "\r\n            ");
            builder.OpenElement(31, "div");
            builder.AddAttribute(32, "class", "sv-ctl");
            builder.OpenElement(33, "select");
            builder.AddAttribute(34, "id", "printer-serial-port");
            builder.AddAttribute(35, "class", "sv-in");
            // The binding takes sequences 36 and 37, and the port options then take 38 to 44,
            // which is why the next frame starts at 45.
            AddBinding(builder, 36, Details.SerialPort, value => Details.SerialPort = value, NotifyAsync);
            AddPortOptions(builder, 38);
            builder.CloseElement();
            builder.AddMarkupContent(45, "\r\n                ");
            builder.OpenElement(46, "button");
            builder.AddAttribute(47, "type", "button");
            builder.AddAttribute(48, "class", "sv-btn sv-btn-secondary");
            builder.AddAttribute(49, "title", "Odśwież listę portów");
            // The click runs RefreshPorts, and the EventCallback then re-renders, so the options
            // are rebuilt from the new list.
            builder.AddAttribute(50, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPorts));
            builder.AddMarkupContent(51, "Odśwież");
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(52, "div");
            builder.AddAttribute(53, "class", "sv-row");
            builder.AddAttribute(54, "id", "r-druk-predkosc");
            builder.AddAttribute(55, "data-keys", "prędkość portu baud 9600 115200");
            builder.AddMarkupContent(56, "<div class=\"sv-row-text\"><label class=\"sv-label\" for=\"printer-serial-speed\">Prędkość portu</label><span class=\"sv-desc\">Taka sama jak w ustawieniach portu w drukarce (najczęściej 9600 albo 115200).</span></div>\r\n            ");
            builder.OpenElement(57, "div");
            builder.AddAttribute(58, "class", "sv-ctl");
            builder.OpenElement(59, "select");
            builder.AddAttribute(60, "id", "printer-serial-speed");
            builder.AddAttribute(61, "class", "sv-in");
            // The speed binding uses 62 and 63, and its options use 64 to 69, which leaves 70 for
            // the hint row.
            AddBinding(builder, 62, Details.SerialPortSpeed, value => Details.SerialPortSpeed = value, NotifyAsync);
            AddSpeedOptions(builder, 64);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(70, "<div class=\"sv-row sv-row-full\" id=\"r-druk-com-info\" data-keys=\"usb com ustawienia w drukarce interfejs pc\"><div class=\"info-banner\" id=\"printer-serial-hint\">\r\n                Po przejściu z sieci na kabel USB / port COM ustaw to także w drukarce:\r\n                <strong>ELZAB</strong> — wyłącz i włącz drukarkę (przyjmuje paragony tylko jednym połączeniem naraz);\r\n                <strong>Novitus</strong> — w menu drukarki wybierz Ustawienia → Konfiguracja → Połączenia → Ustawienia portów → PC → Interfejs\r\n                i wskaż port, którym drukarka jest podłączona do komputera;\r\n                <strong>POSNET</strong> — w ustawieniach interfejsów drukarki przypisz PC2 (albo PC1) do USB lub COM —\r\n                połączenie sieciowe może wtedy działać dalej.\r\n            </div></div>");
            // Returning here keeps the IP inputs out of the serial layout.
            return;
        }

        builder.OpenElement(71, "div");
        builder.AddAttribute(72, "class", "sv-row");
        builder.AddAttribute(73, "id", "r-druk-ip");
        builder.AddAttribute(74, "data-keys", "adres ip port sieć drukarki");
        builder.AddMarkupContent(75, "<div class=\"sv-row-text\"><label class=\"sv-label\" for=\"printer-ip\">Adres IP i port drukarki</label><span class=\"sv-desc\">Pod tym adresem program szuka drukarki w sieci sklepu.</span></div>\r\n            ");
        builder.OpenElement(76, "div");
        builder.AddAttribute(77, "class", "sv-ctl");
        builder.OpenElement(78, "input");
        builder.AddAttribute(79, "id", "printer-ip");
        builder.AddAttribute(80, "type", "text");
        builder.AddAttribute(81, "class", "sv-in sv-in-ip");
        builder.AddAttribute(82, "inputmode", "decimal");
        builder.AddAttribute(83, "placeholder", "192.168.1.100");
        // The address is bound as plain text with no culture argument, so any typed string is
        // stored as is.
        AddBinding(builder, 84, Details.IpAddress, value => Details.IpAddress = value, NotifyAsync);
        builder.CloseElement();
        builder.AddMarkupContent(86, "\r\n                ");
        builder.AddMarkupContent(87, "<span class=\"sv-colon\" aria-hidden=\"true\">:</span>\r\n                ");
        builder.AddMarkupContent(88, "<label class=\"sr-only\" for=\"printer-ip-port\">Port IP</label>\r\n                ");
        builder.OpenElement(89, "input");
        builder.AddAttribute(90, "id", "printer-ip-port");
        builder.AddAttribute(91, "type", "number");
        builder.AddAttribute(92, "class", "sv-in sv-in-port");
        builder.AddAttribute(93, "inputmode", "numeric");
        // The port is formatted and parsed with InvariantCulture, so the value shown in the number
        // input and read back from it does not depend on the device's culture.
        AddBinding(builder, 94, Details.IpPort, value => Details.IpPort = value, NotifyAsync, CultureInfo.InvariantCulture);
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// The same choices as the row layout, laid out as label and field pairs. The type is a select
    /// here instead of tiles.
    /// </summary>
    private void BuildFormLayout(RenderTreeBuilder builder)
    {
        builder.OpenElement(96, "div");
        builder.AddAttribute(97, "class", "form-field");
        builder.AddMarkupContent(98, "<label class=\"form-label-modern\" for=\"printer-connection-type\">Typ połączenia</label>\r\n    ");
        builder.OpenElement(99, "select");
        builder.AddAttribute(100, "id", "printer-connection-type");
        builder.AddAttribute(101, "class", "modern-input");
        // The type binds through OnTypeChangedAsync instead of NotifyAsync, so ports are reloaded
        // after the new type is assigned. The option values below are enum values that the binder
        // converts back from the posted text.
        AddBinding(builder, 102, Details.ConnectionType, value => Details.ConnectionType = value, OnTypeChangedAsync);
        foreach (var type in Enum.GetValues<ConnectionType>())
        {
            // The same Android filter as the tile loop, so on Android a saved non-IP type still
            // has an option for the select to show.
            if (!IsAndroid || type == ConnectionType.Ip || type == Details.ConnectionType)
            {
                builder.OpenElement(104, "option");
                builder.AddAttribute(105, "value", type);
                builder.AddContent(106, type.EnumGetDescription());
                builder.CloseElement();
            }
        }
        builder.CloseElement();
        builder.CloseElement();

        if (IsSerial)
        {
            builder.OpenElement(107, "div");
            builder.AddAttribute(108, "class", "form-field");
            builder.AddMarkupContent(109, "<label class=\"form-label-modern\" for=\"printer-serial-port\">Port COM</label>\r\n        ");
            builder.OpenElement(110, "div");
            builder.AddAttribute(111, "style", "display: flex; gap: 0.5rem;");
            builder.OpenElement(112, "select");
            builder.AddAttribute(113, "id", "printer-serial-port");
            builder.AddAttribute(114, "class", "modern-input");
            builder.AddAttribute(115, "style", "flex: 1;");
            AddBinding(builder, 116, Details.SerialPort, value => Details.SerialPort = value, NotifyAsync);
            // The port options take 118 to 124, so the button starts at 125.
            AddPortOptions(builder, 118);
            builder.CloseElement();
            builder.AddMarkupContent(125, "\r\n            ");
            builder.OpenElement(126, "button");
            builder.AddAttribute(127, "type", "button");
            builder.AddAttribute(128, "class", "modern-btn btn-gradient-secondary");
            builder.AddAttribute(129, "title", "Odśwież listę portów");
            builder.AddAttribute(130, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, RefreshPorts));
            builder.AddMarkupContent(131, "↻ Odśwież");
            builder.CloseElement();
            builder.CloseElement();
            // In this layout the warnings follow the select and button container rather than
            // sitting beside the label.
            if (_ports.Length == 0)
            {
                builder.AddMarkupContent(132, "<small style=\"color: var(--global-palette6); margin-top: 0.5rem;\">\r\n                Nie wykryto żadnego portu COM. Podłącz drukarkę kablem USB lub szeregowym i kliknij „Odśwież”.\r\n            </small>");
            }
            if (IsMac)
            {
                builder.AddMarkupContent(133, "<small style=\"color: #666; margin-top: 0.5rem;\">\r\n                Na Macu drukarka na USB pokazuje się jako /dev/cu.usbmodem… albo /dev/cu.usbserial…\r\n            </small>");
            }
            builder.CloseElement();

            builder.OpenElement(134, "div");
            builder.AddAttribute(135, "class", "form-field");
            builder.AddMarkupContent(136, "<label class=\"form-label-modern\" for=\"printer-serial-speed\">Prędkość portu</label>\r\n        ");
            builder.OpenElement(137, "select");
            builder.AddAttribute(138, "id", "printer-serial-speed");
            builder.AddAttribute(139, "class", "modern-input");
            AddBinding(builder, 140, Details.SerialPortSpeed, value => Details.SerialPortSpeed = value, NotifyAsync);
            AddSpeedOptions(builder, 142);
            builder.CloseElement();
            builder.AddMarkupContent(148, "\r\n        ");
            builder.AddMarkupContent(149, "<small style=\"color: #666; margin-top: 0.5rem;\">Taka sama jak w ustawieniach portu w drukarce (najczęściej 9600 albo 115200).</small>");
            builder.CloseElement();

            builder.AddMarkupContent(150, "<div class=\"form-field\" style=\"grid-column: 1 / -1;\"><div class=\"info-banner\" id=\"printer-serial-hint\">\r\n            Po przejściu z sieci na kabel USB / port COM ustaw to także w drukarce:\r\n            <strong>ELZAB</strong> — wyłącz i włącz drukarkę (przyjmuje paragony tylko jednym połączeniem naraz);\r\n            <strong>Novitus</strong> — w menu drukarki wybierz Ustawienia → Konfiguracja → Połączenia → Ustawienia portów → PC → Interfejs\r\n            i wskaż port, którym drukarka jest podłączona do komputera;\r\n            <strong>POSNET</strong> — w ustawieniach interfejsów drukarki przypisz PC2 (albo PC1) do USB lub COM —\r\n            połączenie sieciowe może wtedy działać dalej.\r\n        </div></div>");
            // As in the row layout, this return keeps the IP fields out of the serial form.
            return;
        }

        builder.OpenElement(151, "div");
        builder.AddAttribute(152, "class", "form-field");
        builder.AddMarkupContent(153, "<label class=\"form-label-modern\" for=\"printer-ip\">Adres IP drukarki</label>\r\n        ");
        builder.OpenElement(154, "input");
        builder.AddAttribute(155, "id", "printer-ip");
        builder.AddAttribute(156, "type", "text");
        builder.AddAttribute(157, "class", "modern-input");
        builder.AddAttribute(158, "placeholder", "192.168.1.100");
        AddBinding(builder, 159, Details.IpAddress, value => Details.IpAddress = value, NotifyAsync);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(161, "div");
        builder.AddAttribute(162, "class", "form-field");
        builder.AddMarkupContent(163, "<label class=\"form-label-modern\" for=\"printer-ip-port\">Port IP</label>\r\n        ");
        builder.OpenElement(164, "input");
        builder.AddAttribute(165, "id", "printer-ip-port");
        builder.AddAttribute(166, "type", "number");
        builder.AddAttribute(167, "class", "modern-input");
        // The port uses InvariantCulture here too, matching the row layout's binding.
        AddBinding(builder, 168, Details.IpPort, value => Details.IpPort = value, NotifyAsync, CultureInfo.InvariantCulture);
        builder.CloseElement();
        builder.CloseElement();
    }

    /// <summary>
    /// Opcje listy portów: zapisany port, gdy go nie wykryto, a potem wykryte porty.
    /// Zajmuje numery sekwencji od <paramref name="sequence"/> do <paramref name="sequence"/> + 6.
    /// </summary>
    private void AddPortOptions(RenderTreeBuilder builder, int sequence)
    {
        // A saved port that is not among the detected ones gets its own option first, so the bound
        // value still has a matching option to display. The comparison ignores case. Example:
        // saved "COM7" with detected ["COM3"] gives "COM7 (nie wykryto)" then "COM3"; saved "com3"
        // with detected ["COM3"] adds nothing. An empty or whitespace saved port adds nothing.
        if (!_ports.Contains(Details.SerialPort, StringComparer.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(Details.SerialPort))
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", Details.SerialPort);
            builder.AddContent(sequence + 2, Details.SerialPort);
            builder.AddContent(sequence + 3, " (nie wykryto)");
            builder.CloseElement();
        }
        // Detected ports follow in list order. Every iteration reuses sequences +4 to +6, which
        // the diff treats as repeated siblings.
        foreach (var port in _ports)
        {
            builder.OpenElement(sequence + 4, "option");
            builder.AddAttribute(sequence + 5, "value", port);
            builder.AddContent(sequence + 6, port);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Opcje listy prędkości: bieżąca wartość, gdy jej nie ma na liście, a potem
    /// <see cref="Speeds"/>. Zajmuje numery sekwencji od <paramref name="sequence"/>
    /// do <paramref name="sequence"/> + 5.
    /// </summary>
    private void AddSpeedOptions(RenderTreeBuilder builder, int sequence)
    {
        // The same idea applies to speeds. Example: a saved 4800 yields an option 4800 followed by
        // the five listed speeds, while a saved 9600 yields just the five.
        if (!Speeds.Contains(Details.SerialPortSpeed))
        {
            builder.OpenElement(sequence, "option");
            builder.AddAttribute(sequence + 1, "value", Details.SerialPortSpeed);
            builder.AddContent(sequence + 2, Details.SerialPortSpeed);
            builder.CloseElement();
        }
        foreach (var speed in Speeds)
        {
            builder.OpenElement(sequence + 3, "option");
            builder.AddAttribute(sequence + 4, "value", speed);
            builder.AddContent(sequence + 5, speed);
            builder.CloseElement();
        }
    }

    /// <summary>
    /// Wiąże wartość pola z elementem: atrybut value i zdarzenie onchange, po którym
    /// wołane jest <paramref name="after"/>. Zajmuje dwa kolejne numery sekwencji.
    /// </summary>
    private void AddBinding<T>(RenderTreeBuilder builder, int sequence, T current, Action<T> assign, Func<Task> after, CultureInfo? culture = null)
    {
        // The setter assigns before it awaits after, so callbacks such as OnTypeChangedAsync
        // already see the new value.
        Func<T, Task> setter = async value =>
        {
            assign(value);
            await after();
        };
        // Renders the current value as the attribute text, using culture when one is given.
        builder.AddAttribute(sequence, "value", BindConverter.FormatValue(current, culture));
        // The binder converts the posted string to T with the same culture and then calls setter.
        // If conversion fails, it passes current back, so the field keeps its old value and
        // OnChanged still fires.
        builder.AddAttribute(sequence + 1, "onchange", EventCallback.Factory.CreateBinder(this, setter, current, culture));
        // This must stay right after the onchange attribute. It marks that handler as updating
        // value, so the renderer keeps the element's live value in step with the bound one.
        builder.SetUpdatesAttributeName("value");
    }

    private void RefreshPorts()
    {
        // Replaces the list with a new one. Callers render afterwards: before the first render on
        // initialization, or through the event callback after a click or a type change.
        _ports = SerialPortList.GetPorts();
    }

    private async Task OnTypeChangedAsync()
    {
        // Reads the type that was just assigned, since both the binder's setter and SetTypeAsync
        // assign before calling this.
        if (IsSerial)
        {
            RefreshPorts();

            // Gdy wykryto dokładnie jeden port, a zapisany jest inny, wybierany jest
            // wykryty. Przy kilku portach wybór zostaje użytkownikowi.
            if (_ports.Length == 1 && !_ports.Contains(Details.SerialPort, StringComparer.OrdinalIgnoreCase))
            {
                // Example: with COM1 saved and only COM4 detected, COM4 is stored. With no ports
                // detected, or with "com4" saved, nothing changes.
                Details.SerialPort = _ports[0];
            }
        }

        // Notifies in every case, including a switch to Ip, where the ports are left alone.
        await NotifyAsync();
    }

    /// <summary>
    /// Przełącznik sieć/COM jako osobne kafelki, wybierany jednym kliknięciem.
    /// </summary>
    private async Task SetTypeAsync(ConnectionType type)
    {
        // Assigning first mirrors what the select's binder does, so OnTypeChangedAsync sees the
        // same state from either layout.
        Details.ConnectionType = type;
        await OnTypeChangedAsync();
    }

    /// <summary>
    /// With no handler attached this returns a completed task, so the binding setters and type
    /// handlers can always await it.
    /// </summary>
    private Task NotifyAsync() => OnChanged.HasDelegate ? OnChanged.InvokeAsync() : Task.CompletedTask;
}
