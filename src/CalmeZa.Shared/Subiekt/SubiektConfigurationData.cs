/*
 * Holds configuration lookups as plain settable properties. Most are id-to-name dictionaries,
 * payments are grouped by payment type, and custom field maps are keyed by string. Every
 * collection except ZkCustomFields starts null, so readers must check for null before use.
 */
using CalmeZa.Shared.Database;
using CalmeZa.Shared.Database.SubiektModels;

namespace CalmeZa.Shared.Subiekt;

public class SubiektConfigurationData
{
	/// <summary>
	/// Starts as an empty string rather than null.
	/// </summary>
	public string FiscalPrinterComputerName { get; set; } = "";
	public Dictionary<int, string>? CorrectsDescriptions { get; set; }
	public Dictionary<int, string>? Categories { get; set; }
	public Dictionary<int, string>? FiscalPrinters { get; set; }
	public Dictionary<int, string>? FiscalPrinterComputers { get; set; }
	public Dictionary<int, string>? Banks { get; set; }
	public Dictionary<int, string>? Warehouses { get; set; }
	public Dictionary<int, string>? Groups { get; set; }
	public Dictionary<SubiektPaymentTypeEnum, List<SubiektPaymentInformation>>? Payments { get; set; }
	public List<SubiektPriceFieldName>? PriceNames { get; set; }
	public Dictionary<string, string>? ProductCustomFields { get; set; }

	/// <summary>
	/// Starts empty, unlike the other collections, but can still be set to null.
	/// </summary>
	public List<string>? ZkCustomFields { get; set; } = new();

	public Dictionary<int, string>? Printouts { get; set; }

	public Dictionary<int, string>? Flags { get; set; }
	public Dictionary<int, string>? MMFlags { get; set; }
	public Dictionary<string, string>? CustomerCustomFields { get; set; }
	public Dictionary<int, string>? CashRegistries { get; set; }
	public Dictionary<int, string>? TransactionCodes { get; set; }
}

/// <summary>
/// One payment entry: a numeric id, an optional name and its payment type.
/// </summary>
public class SubiektPaymentInformation
{
	public int Id { get; set; }
	public string? Nazwa { get; set; }
	public SubiektPaymentTypeEnum Typ { get; set; }
}
