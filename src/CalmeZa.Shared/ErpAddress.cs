/*
 * Holds a payer or recipient address split into street, building and flat, and rebuilds display
 * strings from those parts. FromInvoiceData fills it by splitting the single invoice address line
 * with AddressParser.
 */
using System.Linq;

namespace CalmeZa.Shared;

// Adres odbiorcy / płatnika w kanonicznym podziale pól.
public class ErpAddress {
	public string FullName { get; set; } = "";
	public string Company { get; set; } = "";
	public string Nip { get; set; } = "";
	public string Street { get; set; } = "";
	public string HouseNumber { get; set; } = "";
	public string FlatNumber { get; set; } = "";
	public string AddressAddition { get; set; } = "";
	public string PostCode { get; set; } = "";
	public string City { get; set; } = "";
	public string State { get; set; } = "";
	public string CountryCode { get; set; } = "";
	public string Phone { get; set; } = "";
	public string Email { get; set; } = "";

	public string CompanyOrFullName() {
		if (!string.IsNullOrWhiteSpace(Company)) {
			return Company.Trim();
		}
		return FullName.Trim();
	}

	/// <summary>
	/// Example: HouseNumber "31" and FlatNumber "1" give "31/1", and with no flat the result is
	/// just "31".
	/// </summary>
	public string HouseWithFlatNumber() {
		if (!string.IsNullOrWhiteSpace(FlatNumber)) {
			return HouseNumber.Trim() + "/" + FlatNumber.Trim();
		}
		return HouseNumber.Trim();
	}

	public string StreetWithNumbers() {
		// Blank parts are filtered out, so a missing street or number leaves no stray spaces.
		return string.Join(" ", new[] { Street.Trim(), HouseWithFlatNumber() }.Where(x => !string.IsNullOrWhiteSpace(x)));
	}

	public string FullAddressLine() {
		var zipCity = string.Join(" ", new[] { PostCode.Trim(), City.Trim() }.Where(x => !string.IsNullOrWhiteSpace(x)));
		// Example: Street "A", HouseNumber "5", PostCode "11-222" and City "B" give "A 5, 11-222
		// B", and if only the city is set the result is just "B".
		return string.Join(", ", new[] { StreetWithNumbers(), zipCity }.Where(x => !string.IsNullOrWhiteSpace(x)));
	}

	/// <summary>
	/// A null source yields an empty address, and null invoice fields become empty strings, not
	/// null.
	/// </summary>
	public static ErpAddress FromInvoiceData(InvoiceData? data) {
		if (data == null) {
			return new ErpAddress();
		}

		var (street, building, flat) = AddressParser.Split(data.InvoiceAddress);
		return new ErpAddress {
			FullName = data.InvoiceFullname ?? "",
			Company = data.InvoiceCompany ?? "",
			Nip = data.Nip ?? "",
			Street = street,
			HouseNumber = building,
			FlatNumber = flat,
			PostCode = data.InvoicePostcode ?? "",
			City = data.InvoiceCity ?? "",
			CountryCode = data.InvoiceCountryCodeIso2 ?? ""
		};
	}
}
