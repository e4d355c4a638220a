namespace CalmeZa.Shared.UserInfo
{
	/// <summary>
	/// A mapping entry with a string key and a string value.
	/// </summary>
	public class StringToStringMap
	{
		/// <summary>The string key.</summary>
		public string Key { get; set; }
		/// <summary>The string value.</summary>
		public string Value { get; set; }
	}
}
