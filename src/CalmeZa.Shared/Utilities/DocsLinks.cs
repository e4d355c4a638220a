/*
 * Builds documentation links from the ERP type: Base returns a dedicated root for one ErpTypeEnum
 * value and a shared root for all others, and Changelog appends a fixed path to that root.
 */
using CalmeZa.Shared.UserInfo.SettingsEnums;

namespace CalmeZa.Shared.Utilities;

/// <summary>Linki do dokumentacji wtyczek dobierane do typu systemu ERP.</summary>
public static class DocsLinks
{
    public static string Base(ErpTypeEnum erpType)
    {
        return erpType == ErpTypeEnum.Nexo
            ? "https://docs.vendor.example/abcnexo"
            : "https://docs.vendor.example/abc";
    }

    public static string Changelog(ErpTypeEnum erpType)
    {
        return Base(erpType) + "/changelog";
    }
}
