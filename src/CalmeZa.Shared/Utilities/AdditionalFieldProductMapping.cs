using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CalmeZa.Shared.Utilities;

// Mapowanie SKU pozycji po symbolu z pola dodatkowego.
public static class AdditionalFieldProductMapping {
	// Rozwiazuje symbole z wybranego pola dodatkowego (`field`, prefiks pwd_/tw_ decyduje
	// o pochodzeniu) na SKU produktu; false gdy prefiks pola nie jest rozpoznany.
	public static async Task<bool> ApplyAsync(IEnumerable<ProductData> products, string? field,
		Func<string, Task<string?>> skuByExtendedField,
		Func<string, Task<string?>> skuByStandardField,
		bool trimProductKeys) {
		// A null field is treated as empty, which matches neither prefix and gives false.
		field ??= "";
		var skuByAF = field.StartsWith("pwd_")
			? (Func<string, Task<string?>>) skuByExtendedField
			: (field.StartsWith("tw_")
				? (Func<string, Task<string?>>) skuByStandardField
				: null);

		if (skuByAF is null) {
			return false;
		}

		foreach (var product in products) {
			// Negative-price lines (discounts) are not mapped.
			if (product.GrossPrice < 0) {
				continue;
			}

			if (string.IsNullOrWhiteSpace(product.Sku)) {
				// A blank SKU is set to null rather than left as whitespace.
				product.Sku = null;
				continue;
			}

			try {
				var afValue = product.Sku;
				var resolvedSku = await skuByAF(afValue);

				// A second attempt with trimmed custom field value.
				if (resolvedSku is null) {
					// Fallback keys are tried in order, and the first lookup that resolves wins.
					foreach (var key in ProductKey.TrimmedFallbacks(new[] { afValue }, trimProductKeys)) {
						resolvedSku = await skuByAF(key);
						if (resolvedSku is not null) {
							break;
						}
					}
				}

				// An SKU that cannot be resolved is stored as null, and the line is kept.
				product.Sku = resolvedSku;
			}
			catch (Exception) {
				// Any lookup failure is rethrown with the symbol in the message, and the original
				// exception is not attached.
				throw new Exception($"Mapowanie po polu dodatkowym - symbol {product.Sku} nie występuje w zmapowanym polu dodatkowym!");
			}
		}

		return true;
	}
}
