namespace FenteBex.Printers
{
    /// <summary>
    /// Zapamiętuje, które ustawienia drukarki (parametry połączenia + licencja/e-paragon) już wysłano na drukarkę,
    /// aby wysyłać je ponownie tylko wtedy, gdy ktoś coś zmieni.
    /// To czysty stan, bez I/O — samo wysłanie robi odpowiedzialny za to wywołujący.
    /// </summary>
    public sealed class PrinterSettingsSendState
    {
        /// <summary>
        /// Null until the first MarkSent, so IsCurrent returns false before anything has been sent.
        /// </summary>
        private (PrinterProtocol Protocol, ConnectionType Conn, string Ip, int Port, string Serial, int Speed, bool Ep, (string Key, bool BackupServer))? _sent;

        private static (PrinterProtocol, ConnectionType, string, int, string, int, bool, (string, bool)) Key(FiscalUserSettings s)
        {
            PrinterConnectionDetails d = s.PrinterConnectionDetails;
            // A null licence key is stored as an empty string, so null and empty count as the same
            // key.
            return (d.PrinterProtocol, d.ConnectionType, d.IpAddress, d.IpPort, d.SerialPort, d.SerialPortSpeed, d.eParagonActive, (s.LicenseKey ?? "", s.EparagonUseBackupServer));
        }

        /// <summary>True, gdy od ostatniego wysłania ustawienia się nie zmieniły.</summary>
        public bool IsCurrent(FiscalUserSettings settings)
        {
            var cur = _sent;
            var key = Key(settings);
            // All seven connection fields and the licence pair must match; changing any one of
            // them forces a resend.
            return cur.HasValue
                && cur.Value.Protocol == key.Item1 && cur.Value.Conn == key.Item2 && cur.Value.Ip == key.Item3
                && cur.Value.Port == key.Item4 && cur.Value.Serial == key.Item5 && cur.Value.Speed == key.Item6
                && cur.Value.Ep == key.Item7 && cur.Value.Item8 == key.Item8;
        }

        public void MarkSent(FiscalUserSettings settings)
        {
            // Call this only after the send succeeds, otherwise a failed send would be treated as
            // current.
            _sent = Key(settings);
        }
    }
}
