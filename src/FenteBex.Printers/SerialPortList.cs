using System.IO.Ports;

namespace FenteBex.Printers
{
    /// <summary>Porty szeregowe widoczne w systemie (do wyboru portu drukarki).</summary>
    public static class SerialPortList
    {
        public static string[] GetPorts() => SerialPort.GetPortNames().Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }
}
