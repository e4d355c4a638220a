namespace FenteBex.Printers.Printers;

/// <summary>CRC16-CCITT (wielomian 0x1021, start 0, bez odbicia i końcowego XOR) — suma ramki POSNET.</summary>
public static class Crc16Ccitt
{
    public static ushort ComputeChecksum(byte[] bytes)
    {
        ushort crc = 0;
        foreach (byte b in bytes)
        {
            crc ^= (ushort)(b << 8);
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
        }
        return crc;
    }
}
