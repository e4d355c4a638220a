/*
 * Holds, per piece of order address data, the name of a custom field to write it into, and binds
 * each such property to a value source through the static Descriptors list. Resolve picks one
 * delivery and one billing address for an order, walks Descriptors in declared order and yields a
 * trimmed name with its value for every entry whose name is not blank. IsConfigured and
 * ConfiguredFieldNames read names through the same descriptors, so a property takes part in none
 * of these methods unless it has a Descriptors entry.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalmeZa.Shared.UserInfo
{
	/// <summary>
	/// Mapping of order address data to custom-field names.
	///
	/// Each property below holds the name of the custom field that one piece of address data is
	/// written into. A blank value disables that piece of data.
	///
	/// The values are taken from the order's addresses (see <see cref="ErpOrder.DeliveryAddress"/>,
	/// <see cref="ErpOrder.BillingAddress"/>), falling back to the receiver and invoice data.
	///
	/// The full set of known fields lives on <see cref="Descriptors"/>.
	/// </summary>
	public class AddressCustomFieldsMapping
	{
		/// <summary>
		/// The empty default leaves the piece switched off: IsConfigured, ConfiguredFieldNames and
		/// Resolve all treat null, empty or whitespace-only names as unset, and they trim a set
		/// name before using it.
		/// </summary>
		public string DeliveryFullName { get; set; } = "";
		/// <summary>
		/// Reads the raw Company of the chosen address, so it can be empty for private recipients,
		/// unlike DeliveryCompanyOrFullName.
		/// </summary>
		public string DeliveryCompany { get; set; } = "";
		/// <summary>Company when set, otherwise the full name ("Firma, a gdy brak — imię i nazwisko").</summary>
		public string DeliveryCompanyOrFullName { get; set; } = "";
		/// <summary>
		/// Street, house and flat come as separate fields and as the composed forms from
		/// HouseWithFlatNumber and StreetWithNumbers; any number of them may be set together, and
		/// each yields its own pair.
		/// </summary>
		public string DeliveryStreet { get; set; } = "";
		public string DeliveryHouseNumber { get; set; } = "";
		public string DeliveryFlatNumber { get; set; } = "";
		public string DeliveryHouseWithFlatNumber { get; set; } = "";
		public string DeliveryStreetWithNumbers { get; set; } = "";
		public string DeliveryAddressAddition { get; set; } = "";
		public string DeliveryPostCode { get; set; } = "";
		public string DeliveryCity { get; set; } = "";
		public string DeliveryState { get; set; } = "";
		public string DeliveryCountryCode { get; set; } = "";
		/// <summary>
		/// Resolved through Fallback: when the address phone is blank the order's PhoneNumber is
		/// used, and when both are missing the value is an empty string.
		/// </summary>
		public string DeliveryPhone { get; set; } = "";
		/// <summary>
		/// Resolved through Fallback with the order's Email, the same way as the phone.
		/// </summary>
		public string DeliveryEmail { get; set; } = "";
		/// <summary>The whole delivery address as a single line.</summary>
		public string DeliveryFullAddressLine { get; set; } = "";
		/// <summary>Address of the pickup point / parcel locker.</summary>
		public string PickupPointAddress { get; set; } = "";
		/// <summary>
		/// Billing properties mirror the delivery ones but read the billing address; billing has
		/// NIP and no e-mail or pickup-point entry.
		/// </summary>
		public string BillingFullName { get; set; } = "";
		public string BillingCompany { get; set; } = "";
		/// <summary>Company when set, otherwise the full name ("Firma, a gdy brak — imię i nazwisko").</summary>
		public string BillingCompanyOrFullName { get; set; } = "";
		/// <summary>
		/// Exists only in billing scope and reads the address's Nip as it stands.
		/// </summary>
		public string BillingNip { get; set; } = "";
		public string BillingStreet { get; set; } = "";
		public string BillingHouseNumber { get; set; } = "";
		public string BillingFlatNumber { get; set; } = "";
		public string BillingHouseWithFlatNumber { get; set; } = "";
		public string BillingStreetWithNumbers { get; set; } = "";
		public string BillingAddressAddition { get; set; } = "";
		public string BillingPostCode { get; set; } = "";
		public string BillingCity { get; set; } = "";
		public string BillingState { get; set; } = "";
		public string BillingCountryCode { get; set; } = "";
		/// <summary>
		/// Falls back to the order's PhoneNumber exactly like DeliveryPhone, so both can hold the
		/// same number when neither address has one.
		/// </summary>
		public string BillingPhone { get; set; } = "";
		/// <summary>The whole billing address as a single line.</summary>
		public string BillingFullAddressLine { get; set; } = "";

		/// <summary>True once at least one of the descriptors has a name configured.</summary>
		public bool IsConfigured()
			=> Descriptors.Any(d => !string.IsNullOrWhiteSpace(d.GetFieldName(this)));

		/// <summary>
		/// Every distinct, non-empty name in the mapping, trimmed and compared case-insensitively.
		/// </summary>
		public IEnumerable<string> ConfiguredFieldNames()
			=> Descriptors
				.Select(d => d.GetFieldName(this))
				.Where(x => !string.IsNullOrWhiteSpace(x))
				.Select(x => x.Trim())
				.Distinct(StringComparer.InvariantCultureIgnoreCase);

		/// <summary>
		/// The (field name, value) pairs for one order, in descriptor order, skipping blank names.
		/// Phone and e-mail fall back to the order's own when the address has none.
		/// </summary>
		public IEnumerable<(string FieldName, string Value)> Resolve(ErpOrder order)
		{
			// A null order or a mapping with no names yields an empty sequence; since this is an
			// iterator, the check runs on the first enumeration, not when Resolve is called.
			if (order == null || !IsConfigured())
				yield break;

			// Built once before the loop so every delivery descriptor reads the same instance;
			// when the order has no DeliveryAddress it is derived from ReceiverData, even if only
			// billing fields are configured.
			ErpAddress delivery = order.DeliveryAddress ?? ErpAddress.FromInvoiceData(order.ReceiverData);
			// Billing falls back to the invoice data in the same way when the order carries no
			// BillingAddress.
			ErpAddress billing = order.BillingAddress ?? ErpAddress.FromInvoiceData(order.Invoice);

			// Pairs come out in Descriptors order; two properties holding the same name yield two
			// pairs here, whereas ConfiguredFieldNames reports that name once.
			foreach (AddressCustomFieldDescriptor descriptor in Descriptors)
			{
				// Reads the name through the descriptor's binding, so this value is the mapping
				// property paired with that entry.
				string name = descriptor.GetFieldName(this);
				if (string.IsNullOrWhiteSpace(name))
					continue;

				// Any scope other than Delivery gets the billing address; the pickup-point entry
				// is Delivery-scoped but ignores the address and reads the order.
				ErpAddress address = descriptor.Scope == AddressScopeEnum.Delivery ? delivery : billing;
				// A null from the descriptor becomes an empty string, so every yielded value is
				// non-null; whitespace values are passed through unchanged.
				string value = descriptor.GetValue(address, order) ?? "";
				// Only the name is trimmed: a configured " Telefon " is yielded as "Telefon",
				// while the value keeps any surrounding spaces.
				yield return (name.Trim(), value);
			}
		}

		/// <summary>
		/// Uses primary unless it is null or whitespace, then secondary, or an empty string if
		/// secondary is null; for example ("  ", "600") gives "600", ("", null) gives "", and " 600
		/// " as primary is returned untrimmed.
		/// </summary>
		private static string Fallback(string primary, string secondary)
			=> string.IsNullOrWhiteSpace(primary) ? (secondary ?? "") : primary;

		/// <summary>
		/// Every address field the system knows. Each entry pairs the name binding with the
		/// value taken from the address or the order.
		/// </summary>
		public static readonly IReadOnlyList<AddressCustomFieldDescriptor> Descriptors = new[]
		{
			// ---- Delivery (recipient) ----
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Imię i nazwisko",
				m => m.DeliveryFullName, (m, v) => m.DeliveryFullName = v,
				(a, _) => a.FullName,
				"Jan Kowalski"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Firma",
				m => m.DeliveryCompany, (m, v) => m.DeliveryCompany = v,
				(a, _) => a.Company,
				"Kowalski sp. z o.o."),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Firma, a gdy brak — imię i nazwisko",
				m => m.DeliveryCompanyOrFullName, (m, v) => m.DeliveryCompanyOrFullName = v,
				(a, _) => a.CompanyOrFullName(),
				"Kowalski sp. z o.o. (bez firmy: Jan Kowalski)"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Ulica",
				m => m.DeliveryStreet, (m, v) => m.DeliveryStreet = v,
				(a, _) => a.Street,
				"Nowogrodzka"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Numer domu",
				m => m.DeliveryHouseNumber, (m, v) => m.DeliveryHouseNumber = v,
				(a, _) => a.HouseNumber,
				"27"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Numer lokalu",
				m => m.DeliveryFlatNumber, (m, v) => m.DeliveryFlatNumber = v,
				(a, _) => a.FlatNumber,
				"3"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Numer domu i lokalu",
				m => m.DeliveryHouseWithFlatNumber, (m, v) => m.DeliveryHouseWithFlatNumber = v,
				(a, _) => a.HouseWithFlatNumber(),
				"27/3"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Ulica z numerem",
				m => m.DeliveryStreetWithNumbers, (m, v) => m.DeliveryStreetWithNumbers = v,
				(a, _) => a.StreetWithNumbers(),
				"Nowogrodzka 27/3"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Dodatek do adresu",
				m => m.DeliveryAddressAddition, (m, v) => m.DeliveryAddressAddition = v,
				(a, _) => a.AddressAddition,
				"klatka B, domofon 12"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Kod pocztowy",
				m => m.DeliveryPostCode, (m, v) => m.DeliveryPostCode = v,
				(a, _) => a.PostCode,
				"00-511"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Miejscowość",
				m => m.DeliveryCity, (m, v) => m.DeliveryCity = v,
				(a, _) => a.City,
				"Warszawa"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Województwo / region",
				m => m.DeliveryState, (m, v) => m.DeliveryState = v,
				(a, _) => a.State,
				"mazowieckie"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Kraj (kod ISO)",
				m => m.DeliveryCountryCode, (m, v) => m.DeliveryCountryCode = v,
				(a, _) => a.CountryCode,
				"PL"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Telefon",
				m => m.DeliveryPhone, (m, v) => m.DeliveryPhone = v,
				(a, o) => Fallback(a.Phone, o.PhoneNumber),
				"600 100 200"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"E-mail",
				m => m.DeliveryEmail, (m, v) => m.DeliveryEmail = v,
				(a, o) => Fallback(a.Email, o.Email),
				"jan@kowalski.example"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Cały adres w jednej linii",
				m => m.DeliveryFullAddressLine, (m, v) => m.DeliveryFullAddressLine = v,
				(a, _) => a.FullAddressLine(),
				"Nowogrodzka 27/3, 00-511 Warszawa"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Delivery,
				"Adres punktu odbioru",
				m => m.PickupPointAddress, (m, v) => m.PickupPointAddress = v,
				(_, o) => o.PickupPointAddress ?? "",
				"00-511 Warszawa, Nowogrodzka 27"),

			// ---- Billing / invoice ----
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Imię i nazwisko",
				m => m.BillingFullName, (m, v) => m.BillingFullName = v,
				(a, _) => a.FullName,
				"Jan Kowalski"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Firma",
				m => m.BillingCompany, (m, v) => m.BillingCompany = v,
				(a, _) => a.Company,
				"Kowalski sp. z o.o."),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Firma, a gdy brak — imię i nazwisko",
				m => m.BillingCompanyOrFullName, (m, v) => m.BillingCompanyOrFullName = v,
				(a, _) => a.CompanyOrFullName(),
				"Kowalski sp. z o.o. (bez firmy: Jan Kowalski)"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"NIP",
				m => m.BillingNip, (m, v) => m.BillingNip = v,
				(a, _) => a.Nip,
				"5252248481"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Ulica",
				m => m.BillingStreet, (m, v) => m.BillingStreet = v,
				(a, _) => a.Street,
				"Nowogrodzka"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Numer domu",
				m => m.BillingHouseNumber, (m, v) => m.BillingHouseNumber = v,
				(a, _) => a.HouseNumber,
				"27"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Numer lokalu",
				m => m.BillingFlatNumber, (m, v) => m.BillingFlatNumber = v,
				(a, _) => a.FlatNumber,
				"3"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Numer domu i lokalu",
				m => m.BillingHouseWithFlatNumber, (m, v) => m.BillingHouseWithFlatNumber = v,
				(a, _) => a.HouseWithFlatNumber(),
				"27/3"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Ulica z numerem",
				m => m.BillingStreetWithNumbers, (m, v) => m.BillingStreetWithNumbers = v,
				(a, _) => a.StreetWithNumbers(),
				"Nowogrodzka 27/3"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Dodatek do adresu",
				m => m.BillingAddressAddition, (m, v) => m.BillingAddressAddition = v,
				(a, _) => a.AddressAddition,
				"klatka B, domofon 12"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Kod pocztowy",
				m => m.BillingPostCode, (m, v) => m.BillingPostCode = v,
				(a, _) => a.PostCode,
				"00-511"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Miejscowość",
				m => m.BillingCity, (m, v) => m.BillingCity = v,
				(a, _) => a.City,
				"Warszawa"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Województwo / region",
				m => m.BillingState, (m, v) => m.BillingState = v,
				(a, _) => a.State,
				"mazowieckie"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Kraj (kod ISO)",
				m => m.BillingCountryCode, (m, v) => m.BillingCountryCode = v,
				(a, _) => a.CountryCode,
				"PL"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Telefon",
				m => m.BillingPhone, (m, v) => m.BillingPhone = v,
				(a, o) => Fallback(a.Phone, o.PhoneNumber),
				"600 100 200"),
			new AddressCustomFieldDescriptor(
				AddressScopeEnum.Billing,
				"Cały adres w jednej linii",
				m => m.BillingFullAddressLine, (m, v) => m.BillingFullAddressLine = v,
				(a, _) => a.FullAddressLine(),
				"Nowogrodzka 27/3, 00-511 Warszawa")
		};
	}
}
