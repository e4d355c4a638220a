namespace CalmeZa.Shared.UserInfo
{
	/// <summary>
	/// One MM conversion rule: documents of the source series <see cref="SourceMagId"/> are
	/// carried over into the target series <see cref="TargetMagId"/> with the stock effect
	/// <see cref="Effect"/>, anchored on <see cref="FlagId"/>.
	/// </summary>
	public class MmSeriesMapping
	{
		/// <summary>MAG series id of the source series the rule applies to.</summary>
		public int SourceMagId { get; set; }
		/// <summary>MAG series id the conversion document is created in.</summary>
		public int TargetMagId { get; set; }
		/// <summary>What the MM does to the stocks.</summary>
		public CalmeZa.Shared.UserInfo.SettingsEnums.MmStockEffectEnum Effect { get; set; }
		/// <summary>Anchor flag of the rule.</summary>
		public int FlagId { get; set; }

		/// <summary>True when source and target are set and differ.</summary>
		public bool IsConfigured()
			=> SourceMagId > 0 && TargetMagId > 0 && SourceMagId != TargetMagId;
	}
}
