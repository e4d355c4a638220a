
/*
 * Exposes one shared list of ten pairs, each a hex colour code with a category name.
 */
namespace FenteBex.MAUI.Shared.Components.KasaManager;

public static class KmColors
{
    public static readonly IReadOnlyList<(string Hex, string Name)> Palette = new[]
    {
        ("#8b5a3c","kawa"),("#3f8f5f","herbata"),("#2f7fbf","napoje"),("#d9822b","ciasta"),
        ("#c4493b","kanapki"),("#d6a21e","śniadania"),("#c25b9d","lody"),("#6b4fa0","alkohol"),
        ("#b07a3a","pieczywo"),("#5d6d7e","inne"),
    };
}
