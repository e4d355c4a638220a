namespace CalmeZa.Shared.UserInfo
{
	// ============================================================
	// Mapping DTOs
	// ============================================================

	/// <summary>
	/// MAG additional-field value -> ERP order category.
	/// </summary>
	public class AdditionalFieldToCategoryMapFields
	{
		/// <summary>
		/// A rule is identified by the field id and value text together. The category applies only
		/// when the two match.
		/// </summary>
		public int FieldId { get; set; }        // MAG additional-field id
		public string FieldValue { get; set; } // field value text
		public int CategoryId { get; set; }      // category assigned when matched
	}

	/// <summary>
	/// MAG additional-field value -> cash register.
	/// </summary>
	public class AdditionalFieldToCashRegisterMapFields
	{
		/// <summary>
		/// As with categories, the cash register is chosen by the field id and value text pair.
		/// </summary>
		public int FieldId { get; set; }        // MAG additional-field id
		public string FieldValue { get; set; } // field value text
		public int CashRegisterId { get; set; }      // cash register used when matched
	}

	/// <summary>
	/// Settings for changing the OMS status based on a flag.
	/// </summary>
	public class ChangeStatusBasedOnFlagSettings
	{
		/// <summary>
		/// The flag id, the status to change from, and the flag name set after the change together
		/// form one rule.
		/// </summary>
		public int ChangeStatusInOMSFlagId { get; set; }
		public int ChangeStatusInOMSFromFlagStatusId { get; set; }
		public string ChangeStatusInOMSFlagNameAfterChanging { get; set; } = "";
	}

	/// <summary>
	/// Numeric key -> numeric value mapping.
	/// </summary>
	public class IntToIntMap
	{
		/// <summary>
		/// Both sides are plain numbers. What a key and value stand for is set by the place where
		/// the map is used.
		/// </summary>
		public int Key { get; set; }
		public int Value { get; set; }
	}
}
