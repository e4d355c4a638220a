/*
 * An immutable record pairing a name with an optional validity end.
 */
namespace CalmeZa.Shared.Apilo;

public sealed record ApiloWhoAmI(string Name, DateTimeOffset? ValidTo);
