/*
 * Marks a class, once and without inheritance, with a fixed display name exposed through
 * DisplayName.
 */
namespace CalmeZa.Shared.Common
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public sealed class LogSourceNameAttribute : Attribute
    {
        public string DisplayName { get; }
        public LogSourceNameAttribute(string displayName) => DisplayName = displayName;
    }
}
