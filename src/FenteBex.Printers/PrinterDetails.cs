namespace FenteBex.Printers
{
    /// <summary>
    /// Printer configuration details reported by hardware (identification and eParagon settings).
    /// </summary>
    public class PrinterDetails
    {
        /// <summary>Gets or sets the real serial number of the printer.</summary>
        public string? SerialNumber { get; set; }

        /// <summary>Gets or sets the maximum number of characters per line on the fiscal receipt.</summary>
        public int MaxLineLength { get; set; }

        /// <summary>Gets or sets the server address used in eParagon.</summary>
        public string? EReceiptServer { get; set; }

        /// <summary>Gets or sets the cipher option for eParagon.</summary>
        public CipherOption Cipher { get; set; }

        /// <summary>Gets or sets the eParagon format.</summary>
        public EParagonFormat Format { get; set; }

        /// <summary>Gets or sets the eParagon transmission protocol.</summary>
        public EParagonProtocol Protocol { get; set; }

        /// <summary>
        /// Gets or sets the eParagon operational mode.
        /// <c>null</c> when the value cannot be parsed from the printer response.
        /// </summary>
        public EParagonMode? Mode { get; set; }

        /// <summary>Returns a human-readable string describing the printer configuration.</summary>
        public override string ToString() =>
            $"Adres: {EReceiptServer} Serial: {SerialNumber}, " +
            $"MaxLineLength: {MaxLineLength}, Cipher: {Cipher.EnumGetDescription()}, " +
            $"Format: {Format.EnumGetDescription()}, Protocol: {Protocol.EnumGetDescription()}, " +
            $"Mode: {Mode?.EnumGetDescription() ?? "BRAK"}";
    }
}
