namespace FenteBex.Printers.Attributes;

/// <summary>Rodzaj ustawienia, którego nie pokazuje się w historii ani eksporcie.</summary>
public enum SecretSettingKind
{
    /// <summary>Hasło, token, klucz.</summary>
    Secret,
    /// <summary>Wartość zbyt duża, by ją pokazywać (np. obraz).</summary>
    TooLarge,
}

/// <summary>Oznacza ustawienie tajne albo zbyt duże do pokazania.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class SecretSettingAttribute(SecretSettingKind kind) : Attribute
{
    public SecretSettingKind Kind { get; } = kind;
}
