/*
 * Document status codes, each name fixed to an integer from 0 to 8.
 */
namespace CalmeZa.Shared.Database
{
    public enum SubiektDokumentStatus
    {
        Wycofany = 0,
        Wykonany = 1,
        Uniewazniony = 2,
        Odlozony = 3,
        MMwydany = 4,
        ZamowienieNiezrealizowane = 5,
        ZamowienieNiezrealizowaneBezRezerwacji = 6,
        ZamowienieNiezrealizowaneZRezerwacja = 7,
        ZamowienieZrealizowane = 8
    }
}
