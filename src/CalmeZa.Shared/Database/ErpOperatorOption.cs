namespace CalmeZa.Shared.Database;

/// <summary>
/// Operator (użytkownik) ERP do wyboru w ustawieniach: identyfikator i opis do listy.
/// </summary>
public record ErpOperatorOption(string Id, string Title);
