namespace CalmeZa.Shared
{
    public static class CommonExtensions
    {
        /// <summary>Obcina tekst do maxLength znaków (null zostaje null).</summary>
        public static string Truncate(this string value, int maxLength)
            => string.IsNullOrEmpty(value) || value.Length <= maxLength ? value : value.Substring(0, maxLength);

        /// <summary>Sekundy od 1970-01-01 UTC (czas Unix, jak w API Baselinkera).</summary>
        public static long ToUnixTimestamp(this DateTime dateTime)
            => new DateTimeOffset(dateTime.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(dateTime, DateTimeKind.Local) : dateTime).ToUnixTimeSeconds();

        /// <summary>Czas lokalny z sekund od 1970-01-01 UTC.</summary>
        public static DateTime UnixTimeStampToDateTime(this long unixTimeStamp)
            => DateTimeOffset.FromUnixTimeSeconds(unixTimeStamp).LocalDateTime;
    }
}
