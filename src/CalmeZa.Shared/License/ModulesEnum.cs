/*
 * Declares license module identifiers numbered 0 to 9 and license status values, where Error is
 * zero and so is the default of an unset status.
 */
namespace CalmeZa.Shared.License
{
    public enum ModulesEnum
    {
        BeldarelFiscalClassic = 0,
        SubiektLite = 1,
        SubiektFull = 2,
        PrintoutGenerator = 3,
        NULL = 4,
        BeldarelFiscalServer = 5,
        FenteBexEparagon = 6,
        ABStats = 7,
        ABWMS = 8,
        NexoInterCompany = 9,
    }

    public enum StatusEnum
    {
        Error = 0,
        Expired = 1,
        Active = 2,
        Trial = 3
    }
}
