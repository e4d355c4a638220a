using System;
using System.Collections.Generic;

namespace CalmeZa.Shared {
    /// <summary>
    /// Extension helpers for dictionaries with string keys.
    /// </summary>
    public static class DictionaryHelper {
		/// <summary>
		/// Simple method to add or change value for a specific key.
		/// </summary>
		/// <param name="oldKey">old key of dictionary</param>
		/// <param name="newKey">new key, that should be replaced with old</param>
		/// <param name="value">Value to set </param>
		public static void AddOrModifyEntry<TValue>(this Dictionary<string, TValue> dictionary, string oldKey, string newKey, TValue value) {
			if (oldKey != null) {
				// The old key is kept when it differs from newKey only in case. The write below
				// then adds newKey as a separate entry unless the dictionary's comparer ignores
				// case.
				if (!oldKey.Equals(newKey, StringComparison.InvariantCultureIgnoreCase)) {
					dictionary.Remove(oldKey);
				}
			}
			dictionary[newKey] = value;
		}
	}
}
