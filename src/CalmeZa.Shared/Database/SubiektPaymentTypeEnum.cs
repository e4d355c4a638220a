/*
 * Lists Subiekt payment forms with explicit zero-based values 0 to 4, and each member carries its
 * Polish display label in a Description attribute.
 */
using System.ComponentModel;

namespace CalmeZa.Shared.Database
{
    /// <summary>
    /// Formy płatności Subiekta.
    /// </summary>
    public enum SubiektPaymentTypeEnum
    {
        [Description("Kredyt Kupiecki")]
        PlatnoscKredytKwota = 0,

        [Description("Karta")]
        PlatnoscKartaKwota = 1,

        [Description("Przelew")]
        PlatnoscPrzelewKwota = 2,

        [Description("Gotówka")]
        PlatnoscGotowkaKwota = 3,

        [Description("Kredyt/Raty")]
        PlatnoscRatyKwota = 4,
    }
}
