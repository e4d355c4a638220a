namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Grupy flag per typ obiektu w sys_flaga.
    /// Nie jest to gettowane z bazy, bo to inwariant systemowy Subiekta.
    /// </summary>
    public enum SubiektFlagGroupEnum
    {
        /// <summary>
        /// Values match the group ids stored in sys_flaga, so they must not be renumbered; the gaps
        /// between numbers are kept on purpose.
        /// </summary>
        FakturySprzedazy = 4,
        KorektySprzedazy = 5,
        SprzedazDetaliczna = 6,
        ZwrotyDetaliczne = 7,
        ZamowieniaOdKlientow = 8,
        ZamowieniaDoDostawcow = 9,
        FakturyZakupu = 10,
        KorektyZakupu = 11,
        WydaniaMagazynowe = 12,
        PrzyjeciaMagazynowe = 13,
        Kontrahenci = 18,
        TowaryIUslugi = 19,
        Inwentaryzacja = 50,
        ZamowienieMiedzymagazynowe = 74,
    }
}
