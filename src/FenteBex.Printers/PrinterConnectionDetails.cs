using FenteBex.Printers.Interfaces;
using FenteBex.Printers.Printers;
using Microsoft.Extensions.Logging;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using System.IO.Ports;

namespace FenteBex.Printers
{
    /// <summary>
    /// Represents a printer connection configuration.
    /// Stores connection details (IP, serial port) and printer protocol.
    /// Manages creation of the underlying <see cref="IPrinterConnector"/> instance.
    /// </summary>
    /// <remarks>
    /// Call <see cref="SetPrinterConnector"/> to create the appropriate driver instance before
    /// performing printer operations.
    /// </remarks>
    public class PrinterConnectionDetails
    {
        /// <summary>
        /// Gets or sets the unique database identifier for this printer connection entity.
        /// </summary>
        [Key]
        public int Id { get; set; }

        /// <summary>
        /// Gets or sets the transport layer used to connect to the fiscal printer.
        /// </summary>
        public ConnectionType ConnectionType { get; set; }

        /// <summary>
        /// Gets or sets the protocol implementation that drives this printer connection.
        /// </summary>
        /// <remarks>
        /// This determines which <see cref="IPrinterConnector"/> implementation is created
        /// when <see cref="SetPrinterConnector"/> is invoked. Changing this value does not
        /// automatically recreate the connector; call <see cref="SetPrinterConnector"/> again
        /// if you need to switch protocols at runtime.
        /// </remarks>
        public PrinterProtocol PrinterProtocol { get; set; } = PrinterProtocol.NOVITUS;

        /// <summary>
        /// Default IP port for the protocol's network transport.
        /// </summary>
        public static int DefaultIpPort(PrinterProtocol protocol) => protocol switch
        {
            PrinterProtocol.POSNET => 6666,
            PrinterProtocol.ELZAB => 1001,
            _ => 6001,
        };

        /// <summary>
        /// Changes the protocol and migrates <see cref="IpPort"/> to the new protocol's default
        /// <b>only</b> when the port was still at the old protocol's default (or unset). Manually
        /// configured ports survive the switch.
        /// </summary>
        public void ChangeProtocol(PrinterProtocol protocol)
        {
            // When the protocol is unchanged, the method returns early, so a custom port is not
            // reset.
            if (protocol == PrinterProtocol)
                return;

            // Only migrate when the port is unset or still at the outgoing protocol's default.
            if (IpPort <= 0 || IpPort == DefaultIpPort(PrinterProtocol))
            {
                IpPort = DefaultIpPort(protocol);
            }

            // The protocol is assigned after the port check, because the check needs the outgoing
            // protocol's default.
            PrinterProtocol = protocol;
        }

        /// <summary>
        /// The IP/port address of the printer. Used for protocols over Ethernet.
        /// </summary>
        [RegularExpression(@"^(?:[0-9]{1,3}\.){3}[0-9]{1,3}$")]
        public string IpAddress { get; set; } = "192.168.0.10";

        /// <summary>
        /// The port of the printer. Used for protocols over Ethernet.
        /// </summary>
        public int IpPort { get; set; } = 6001;

        /// <summary>
        /// COM port of the printer. Used for protocols over a serial port.
        /// </summary>
        public string SerialPort { get; set; } = "COM1";

        /// <summary>Gets or sets the serial port baud rate.</summary>
        public int SerialPortSpeed { get; set; } = 9600;

        /// <summary>Gets or sets the serial port handshake mode.</summary>
        public Handshake Handshake { get; set; }

        /// <summary>Gets or sets the cashier name written on the receipt header.</summary>
        public string CashierName { get; set; } = "";

        /// <summary>Gets or sets the printer's unique serial number.</summary>
        public string MachineNumber { get; set; } = "";

        /// <summary>Gets or sets the real serial number of the printer.</summary>
        public string SerialNumber { get; set; } = "";

        /// <summary>Gets or sets the maximum number of characters per line on the receipt.</summary>
        public int MaxLineLength { get; set; } = 40;

        /// <summary>Gets or sets whether the printer issues electronic receipts (e-Paragon protocol).</summary>
        public bool eParagonActive { get; set; } = true;

        /// <summary>Gets or sets the eParagon server address used for duplicate downloads.</summary>
        public string eParagonServer { get; set; } = "";

        /// <summary>
        /// Gets or sets whether the printer's daily report is paperless.
        /// </summary>
        public bool DailyReportPaperless { get; set; }

        /// <summary>
        /// Gets the printer connector instance.
        /// </summary>
        [NotMapped]
        public IPrinterConnector? PrinterConnector { get; private set; }

        /// <summary>
        /// The connector that actually talks to the printer, bypassing the
        /// <see cref="GatedPrinterConnector"/> wrapper that <see cref="SetPrinterConnector"/>
        /// installs.
        /// </summary>
        [NotMapped]
        public IPrinterConnector? RawPrinterConnector =>
            PrinterConnector is GatedPrinterConnector gated ? gated.Inner : PrinterConnector;

        /// <summary>
        /// Instantiates the printer connector driver based on <see cref="PrinterProtocol"/>
        /// and assigns it, wrapped in a <see cref="GatedPrinterConnector"/>, to
        /// <see cref="PrinterConnector"/>.
        /// </summary>
        /// <param name="logger">The logger.</param>
        public void SetPrinterConnector(ILogger<PrinterConnector> logger)
        {
            IPrinterConnector? inner = PrinterProtocol switch
            {
                PrinterProtocol.POSNET => new PosnetConnector(this, logger),
                PrinterProtocol.NOVITUS => new NovitusConnector(this, logger),
                PrinterProtocol.ELZAB => new ElzabConnector(this, logger),
                _ => null,
            };

            // An unknown protocol leaves any previous connector in place instead of clearing it.
            if (inner is null)
                return;

            // The stored connector is always the gated wrapper. RawPrinterConnector exposes the
            // driver inside it.
            PrinterConnector = new GatedPrinterConnector(this, inner);
        }
    }
}
