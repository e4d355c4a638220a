/*
 * Removes line breaks from error text, but only for the configured error field and only when
 * ErrorFieldWithoutLineBreaks is on.
 */
using System.Text.RegularExpressions;
using CalmeZa.Shared.UserInfo;

namespace CalmeZa.Shared.Utilities;

public static class OmsErrorFieldText
{
    /// <summary>
    /// Collapses each run of line breaks, with surrounding spaces, tabs and blank lines, into one
    /// space: "a \r\n\r\n  b" becomes "a b".
    /// </summary>
    private static readonly Regex LineBreaks = new(@"[ \t]*(?:(?:\r\n|[\r\n\u0085\u2028\u2029])[ \t]*)+",
      RegexOptions.Compiled);

    public static string? ForField(int fieldId, string? value, UserSettings settings)
        => settings.ErrorFieldWithoutLineBreaks && fieldId > 0 && fieldId == settings.DocumentErrorTextFieldId
          ? RemoveLineBreaks(value)
          : value;

    public static string? RemoveLineBreaks(string? value)
        => string.IsNullOrEmpty(value) ? value : LineBreaks.Replace(value, " ").Trim();
}
