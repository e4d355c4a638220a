using System.Reflection;

namespace MidaDex;

/// <summary>
/// Maps a logger category (the full type name of <c>ILogger&lt;T&gt;</c>) to the friendly name
/// from <see cref="LogSourceAttribute"/>. CalmeZa's <c>LogSourceNameAttribute</c> names sources
/// the same way and is read too (CalmeZa does not reference MidaDex, so it is matched by name).
/// </summary>
public static class LogSourceRegistry
{
    private const string CalmeZaAttributeName = "CalmeZa.Shared.Common.LogSourceNameAttribute";

    private static readonly object Lock = new();
    private static Dictionary<string, string>? _byType;

    static LogSourceRegistry()
    {
        // Assemblies loaded later may carry more sources; the map is rebuilt on next use.
        AppDomain.CurrentDomain.AssemblyLoad += (_, _) => { lock (Lock) _byType = null; };
    }

    public static string? Resolve(string? sourceContext)
    {
        if (string.IsNullOrEmpty(sourceContext)) return null;
        return Map().TryGetValue(sourceContext, out var name) ? name : null;
    }

    public static IReadOnlyCollection<string> GetTypeNamesByFriendly(string friendly) =>
        Map().Where(kv => kv.Value == friendly).Select(kv => kv.Key).ToList();

    private static Dictionary<string, string> Map()
    {
        lock (Lock)
        {
            return _byType ??= Build();
        }
    }

    private static Dictionary<string, string> Build()
    {
        var map = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
        {
            var asmName = asm.GetName().Name ?? "";
            if (asm.IsDynamic || asmName.StartsWith("System", StringComparison.Ordinal) ||
                asmName.StartsWith("Microsoft", StringComparison.Ordinal) || asmName is "mscorlib" or "netstandard")
                continue;
            Type?[] types;
            try { types = asm.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            catch { continue; }
            foreach (var type in types)
            {
                if (type is null || !type.IsClass) continue;
                string? name = null;
                try
                {
                    foreach (var a in type.GetCustomAttributesData())
                    {
                        if ((a.AttributeType == typeof(LogSourceAttribute) || a.AttributeType.FullName == CalmeZaAttributeName)
                            && a.ConstructorArguments is [{ Value: string n }])
                        {
                            name = n;
                            break;
                        }
                    }
                }
                catch { continue; }
                if (string.IsNullOrWhiteSpace(name) || type.FullName is null) continue;
                // ILogger<T> categories use '.' for nested types and drop the generic arity.
                var category = type.FullName.Replace('+', '.');
                var tick = category.IndexOf('`');
                if (tick > 0) category = category[..tick];
                map[category] = name;
                map[type.FullName] = name;
            }
        }
        return map;
    }
}
