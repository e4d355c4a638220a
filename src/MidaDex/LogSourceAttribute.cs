namespace MidaDex;

/// <summary>
/// Przyjazna nazwa źródła logów dla klasy, której <c>ILogger&lt;T&gt;</c> pisze do dziennika.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
public sealed class LogSourceAttribute : Attribute
{
    public string Name { get; }
    public LogSourceAttribute(string name) => Name = name;
}
