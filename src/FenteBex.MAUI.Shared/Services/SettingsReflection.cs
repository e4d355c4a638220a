using System.Reflection;
using FenteBex.Printers.Attributes;

namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Wyszukiwanie właściwości po nazwie oraz sprawdzanie flagi [SecretSetting] — używane
/// przy zapisie i przy przywracaniu ustawień.
/// </summary>
internal static class SettingsReflection
{
    /// <summary>
    /// One map per type, from property name to public readable instance property. It is built the
    /// first time that type is looked up and never changes afterwards.
    /// </summary>
    private static readonly Dictionary<Type, Dictionary<string, PropertyInfo>> _cache = [];
    private static readonly object _lock = new();

    public static PropertyInfo? Find(Type type, string propertyName)
    {
        Dictionary<string, PropertyInfo> byName;
        // The lock guards only the cache check and insert. The inner dictionary is read outside
        // the lock, which relies on it never being modified after it is stored.
        lock (_lock)
        {
            if (!_cache.TryGetValue(type, out byName!))
            {
                byName = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    .Where(p => p.CanRead)
                    .ToDictionary(p => p.Name, StringComparer.Ordinal);
                _cache[type] = byName;
            }
        }
        // Returns null for a name with no readable public property, including names that differ
        // only by case.
        return byName.TryGetValue(propertyName, out var p) ? p : null;
    }

    public static SecretSettingAttribute? GetSecret(PropertyInfo property)
        => property.GetCustomAttribute<SecretSettingAttribute>();

    public static bool IsSecret(PropertyInfo property) => GetSecret(property) != null;

    /// <summary>
    /// Every kind except TooLarge is reported as Secret.
    /// </summary>
    public static HiddenValueReason ToHiddenReason(SecretSettingKind kind)
        => kind == SecretSettingKind.TooLarge ? HiddenValueReason.TooLarge : HiddenValueReason.Secret;
}
