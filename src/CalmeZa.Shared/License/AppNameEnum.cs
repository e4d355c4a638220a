/*
 * Licensed application names, each with a Description equal to its member name.
 */
using System.ComponentModel;

namespace CalmeZa.Shared.License
{
    public enum AppNameEnum
    {
        [Description("BeldarelFiscal_Baselinker")] BeldarelFiscal_Baselinker = 0,
        [Description("CalmeZa_Baselinker_SubiektGT")] CalmeZa_Baselinker_SubiektGT = 1,
    }
}
