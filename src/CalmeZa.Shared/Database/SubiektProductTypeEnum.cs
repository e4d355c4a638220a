namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Rodzaje pozycji towarowych w Subiekcie.
    /// </summary>
    public enum SubiektProductTypeEnum
    {
        /// <summary>
        /// Values are powers of two, so a kind filter can combine several of them as a bit mask,
        /// for example Towar | Usluga = 3.
        /// </summary>
        Towar = 1,
        Usluga = 2,
        Opakowanie = 4,
        Komplet = 8,
        Oplata = 16,
        Sugestia = 32,
    }
}
