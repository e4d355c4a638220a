using System;
using System.Text.RegularExpressions;

namespace CalmeZa.Shared;

// Split pojedynczego pola adresu typu "ul. Pana Tadeusza 31/1" na Ulica +
// Numer budynku + Numer lokalu. Klasa statyczna w Shared - bez IO, bez
// stanu. Reguła: ostatni token (po whitespace lub przecinku) jest numerem
// tylko gdy pasuje do ^\d+[a-zA-Z]?(?:[/\-]\d+[a-zA-Z]?)*$ - jeden lub więcej
// segmentów oddzielonych / lub -. Reszta (z przycięciem separatorów
// z końca) idzie do ulicy.
//
// Scenariusze świadomie nieparsowane: "ul. Pana Tadeusza" bez numeru, "ul. 100-lecia Wolności"
// (ulica z cyfrą w środku, nie na końcu).
public static class AddressParser {
	/// <summary>
	/// Example: "31", "31a", "31/1" and "12-14/3b" match, while "31/" and "/1" do not, so such
	/// tokens leave the whole line as the street.
	/// </summary>
	private static readonly Regex NumberToken = new Regex(
		@"^\d+[a-zA-Z]?(?:[/\-]\d+[a-zA-Z]?)*$",
		RegexOptions.Compiled
	);

	// Oznaczenie lokalu po numerze budynku ("31 m. 1", "31 lok 1", "31 mieszkanie 1")
	// zamieniane jest na separator "/" ("31/1").
	private static readonly Regex FlatSeparator = new Regex(
		@"(?<=\d[A-Za-z]?)\s*(?:m|lok|mieszk|mieszkanie|lokal)\.?\s+(?=[\dA-Za-z])",
		RegexOptions.IgnoreCase | RegexOptions.Compiled
	);

	public static (string street, string building, string flat) Split(string address) {
		if (string.IsNullOrWhiteSpace(address)) {
			return ("", "", "");
		}

		// Flat markers become "/" before splitting, so "31 m. 1" becomes "31/1" and then reaches
		// the number check as a single token.
		var normalized = FlatSeparator.Replace(address.Trim(), "/");
		normalized = Regex.Replace(normalized, @"\s+", " ");
		var parts = normalized.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
		if (parts.Length == 0) {
			return ("", "", "");
		}
		// Trailing "," or "." is dropped so "ul. Lipowa 5." still counts as a number. The
		// check above keeps parts from being empty here.
		var lastToken = parts[parts.Length - 1].Trim(new char[] { ',', '.' });

		if (!NumberToken.IsMatch(lastToken)) {
			// With no number at the end, the whole normalized line becomes the street and building
			// and flat stay empty.
			return (normalized.Trim (new char[] { ' ', ',' }), "", "");
		}

		var street = string.Join(" ", parts[..^1]).Trim(new char[] { ' ', ',' });
		// Only "/" separates the flat, so "12-14/3b" gives building "12-14" and flat "3b". Any
		// further segments are joined back into the flat.
		var numberSegments = lastToken.Split('/', StringSplitOptions.RemoveEmptyEntries);
		var building = numberSegments.Length > 0 ? numberSegments[0] : "";
		var flat = numberSegments.Length > 1 ? string.Join("/", numberSegments[1..]) : "";

		return (street, building, flat);
	}
}
