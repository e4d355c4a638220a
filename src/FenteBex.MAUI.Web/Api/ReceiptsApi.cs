/*
 * Exposes a JSON HTTP API under /api/receipts for issuing fiscal receipts and for reading stored
 * ones back. One endpoint filter gates every request in the group, checking a database maintenance
 * window, an API on/off switch and an optional or mandatory API key before any handler runs. The
 * POST handler turns the request body into a Receipt model and passes it to ReceiptIssuingService.
 * It then maps the issue status and the printer outcome onto HTTP codes and a response record. The
 * GET handlers load receipts through a fresh no-tracking database context per call and infer the
 * printer protocol from the stored printer JSON to pull out the JWS. They return the data as JSON,
 * text or PDF, with the e-receipt link state supplied by EReceiptLinkService.
 */
using System.Text.Json;
using FenteBex.MAUI.Shared.Data;
using FenteBex.Printers.Models;
using FenteBex.MAUI.Shared.Services;
using FenteBex.Printers;
using FenteBex.Printers.Printers;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using OpenApiRouteHandlerBuilderExtensions = Microsoft.AspNetCore.Http.OpenApiRouteHandlerBuilderExtensions;


namespace FenteBex.MAUI.Web.Api;

/// <summary>
/// Static holder for the request and response records and the route handlers; MapReceiptsApi is
/// what attaches the handlers to routes.
/// </summary>
public static class ReceiptsApi
{
	/// <summary>
	/// Shared description text for the link status field, reused by three response records so the
	/// generated OpenAPI schema shows identical wording for each.
	/// </summary>
	private const string LinkStatusDescription =
		"Stan linku do e-paragonu (ereceipt-links.example, licencja white label): " +
		"null = linku nie zlecano (np. opcja wyłączona); " +
		"'Pending' = tworzy się albo program ponawia po chwilowym błędzie (najwyżej 24 h); " +
		"'Ready' = gotowy (adres w eReceiptLink); " +
		"'Failed' = nie udało się; " +
		"'Revoked' = unieważniony przez sprzedawcę.";

	/// <summary>
	/// Shared description for the link address field, paired with the status text in the same three
	/// records.
	/// </summary>
	private const string LinkDescription =
		"Link do e-paragonu dla kupującego (https://ereceipt-links.example/…) — tylko gdy " +
		"eReceiptLinkStatus = 'Ready', inaczej null.";

	// Modele dokumentacji OpenAPI.
	// Atrybut [Description] opisuje pola modeli.
	public record PrintReceiptRequest(
		[property: System.ComponentModel.Description("Numer zamówienia w Twoim systemie — pojawi się na paragonie i w eParagonie. Może być alfanumeryczny.")]
		string OrderNumber,

		[property: System.ComponentModel.Description("Pozycje paragonu — towary, usługi, opakowania zwrotne. Lista nie może być pusta.")]
		List<PrintReceiptProduct> Products,

		[property: System.ComponentModel.Description("NIP nabywcy (10 cyfr). Pomiń jeśli klient bez NIP — pojawi się oświadczenie braku NIP.")]
		string? Nip = null,

		[property: System.ComponentModel.Description("Forma płatności: 'gotówka', 'karta' albo dowolny napis (drukarka pokaże jako 'inna').")]
		string PaymentMethod = "gotówka",

		[property: System.ComponentModel.Description("Email klienta — jeśli ustawione i włączysz email-delivery w panelu OMS dla tej serii, paragon trafi mailem.")]
		string? BuyerEmail = null,

		[property: System.ComponentModel.Description("Własny identyfikator paragonu. Pomiń żeby aplikacja wygenerowała losowy (zalecane).")]
		string? ReceiptId = null,

		[property: System.ComponentModel.Description("True = wydruk tylko na papierze, BEZ eParagonu (brak PDF). False (default) = e-paragon + drukarka wstawia na rolce zgodnie z konfiguracją.")]
		bool? BypassEParagon = null,

		[property: System.ComponentModel.Description("Opcjonalne przesterowanie drukarki — pomiń aby użyć aktualnie skonfigurowanej w panelu Ustawienia.")]
		PrinterOverride? Printer = null);

	/// <summary>
	/// One line item of the POST body. PrintAsync copies it field by field into a ReceiptProduct,
	/// and nothing in this file validates price, quantity or tax rate values.
	/// </summary>
	public record PrintReceiptProduct(
		[property: System.ComponentModel.Description("Symbol / kod towaru. Pojawi się w polu SKU. Może być pusty.")]
		string Sku,

		[property: System.ComponentModel.Description("Nazwa pozycji widoczna na paragonie. Max długość zależy od drukarki (zwykle 40-56 znaków).")]
		string Name,

		[property: System.ComponentModel.Description("Cena brutto za sztukę w PLN (np. 12.50). NIE grosze — konwersja jest po stronie aplikacji.")]
		decimal PriceBrutto,

		[property: System.ComponentModel.Description("Ilość. Dla opakowań zwrotnych musi być liczbą całkowitą; aplikacja zaokrągli inne wartości.")]
		decimal Quantity,

		[property: System.ComponentModel.Description("Stawka VAT w procentach: 23, 8, 5, 0. Wartości specjalne: -1 = zwolniona z VAT, 1 = stawka techniczna 0%, -2/-3 = stawki rezerwowe drukarki.")]
		decimal TaxRate,

		[property: System.ComponentModel.Description("True = pozycja jest opakowaniem zwrotnym (kaucją). Drukarka umieszcza ją w osobnej sekcji 'OPAKOWANIA ZWROTNE WYDANIA' poza podstawą VAT. Ilość ujemna = zwrot opakowania (klient oddaje butelkę).")]
		bool IsPackaging = false);

	/// <summary>
	/// Per-request printer connection. PrintAsync always turns it into an IP connection, so only
	/// network printers can be targeted this way, and omitted fields fall back to the defaults
	/// declared here.
	/// </summary>
	public record PrinterOverride(
		[property: System.ComponentModel.Description("Protokół drukarki: 0 = POSNET, 1 = NOVITUS, 2 = ELZAB.")]
		PrinterProtocol Protocol,

		[property: System.ComponentModel.Description("Adres IP drukarki w sieci lokalnej, np. 192.168.1.100.")]
		string IpAddress,

		[property: System.ComponentModel.Description("Port TCP drukarki. Typowe wartości: 6666 (POSNET), 6001 (NOVITUS), 1001 (ELZAB).")]
		int IpPort,

		[property: System.ComponentModel.Description("True = drukarka wystawia e-paragon (wymaga skonfigurowanego serwera eParagonów). False = tylko papier.")]
		bool EParagonActive = true,

		[property: System.ComponentModel.Description("Szerokość papieru w znakach (typowo 40 lub 56).")]
		int MaxLineLength = 56,

		[property: System.ComponentModel.Description("Nazwa kasjera — drukowana w stopce paragonu.")]
		string CashierName = "API",

		[property: System.ComponentModel.Description("Numer kasy — drukowany w stopce paragonu.")]
		string MachineNumber = "API",

		[property: System.ComponentModel.Description("Numer seryjny urządzenia (informacyjnie).")]
		string SerialNumber = "TEST");

	/// <summary>
	/// Body of a 200 reply from POST. It is also returned when the printer reported failure, so
	/// clients must read Success and Outcome rather than the status code. PrintAsync sets only the
	/// link status here, and EReceiptLink keeps its null default.
	/// </summary>
	public record PrintReceiptResponse(
		[property: System.ComponentModel.Description("Lokalny identyfikator paragonu — używaj go w kolejnych zapytaniach GET.")]
		string ReceiptId,

		[property: System.ComponentModel.Description("Numer zamówienia z requestu (echo).")]
		string OrderNumber,

		[property: System.ComponentModel.Description("True = drukarka wystawiła paragon bez błędu. False = błąd, sprawdź pole 'message'.")]
		bool Success,

		[property: System.ComponentModel.Description("Numer paragonu fiskalnego z drukarki (np. '207'). Null gdy Success=false.")]
		string? PrinterReceiptNumber,

		[property: System.ComponentModel.Description("Komunikat błędu (po polsku) gdy Success=false; pusty gdy Success=true.")]
		string? Message,

		[property: System.ComponentModel.Description("URL do GET graficznego PDF (dostępny po dotarciu eParagonu — zwykle ~1-2s).")]
		string? ParagonPdfUrl,

		[property: System.ComponentModel.Description("URL do GET PDF z technicznym JWS.")]
		string? JwsPdfUrl,

		[property: System.ComponentModel.Description("URL do GET szczegółów paragonu (status hasPrinterEreceiptResponse mówi czy PDFy są już gotowe).")]
		string ReceiptDetailsUrl,

		[property: System.ComponentModel.Description("Wynik: 'Printed' = paragon wystawiony; 'Failed' = drukarka odrzuciła paragon; 'NotPrintedRetry' = paragon NA PEWNO nie wystawiony (np. zerwane połączenie) — można ponowić; 'Unknown' = nie wiadomo, czy wystawiony — NIE ponawiaj, dopóki nie sprawdzisz w drukarce.")]
		string Outcome,

		[property: System.ComponentModel.Description(LinkStatusDescription)]
		string? EReceiptLinkStatus = null,

		[property: System.ComponentModel.Description(LinkDescription)]
		string? EReceiptLink = null);

	/// <summary>
	/// Row of GET /api/receipts; the products of each receipt are only counted, never loaded.
	/// </summary>
	public record ReceiptListItem(
		string ReceiptId,
		string OrderNumber,
		string ReceiptFullNr,
		string FiscalId,
		DateTime DateAdd,
		DateTime FiscalizationDate,
		string Source,
		bool BypassEParagon,
		[property: System.ComponentModel.Description("True = JSON eParagonu jest w bazie i PDFy są dostępne. False = jeszcze nie dotarł albo paragon papierowy.")]
		bool HasPrinterEreceiptResponse,
		int ProductsCount,
		[property: System.ComponentModel.Description(LinkStatusDescription)]
		string? EReceiptLinkStatus = null,
		[property: System.ComponentModel.Description(LinkDescription)]
		string? EReceiptLink = null);

	/// <summary>
	/// Full receipt view for GET /{id}, built by ToDetails from an entity loaded together with its
	/// products.
	/// </summary>
	public record ReceiptDetails(
		string ReceiptId,
		string OrderNumber,
		string ReceiptFullNr,
		string FiscalId,
		DateTime DateAdd,
		DateTime FiscalizationDate,
		string PaymentMethod,
		string? Nip,
		string Source,
		bool BypassEParagon,
		bool EmailDelivery,
		string? BuyerEmail,
		DateTime? EmailSentAt,
		string? EmailSentError,
		bool HasPrinterEreceiptResponse,
		List<ReceiptProductDto> Products,
		[property: System.ComponentModel.Description(LinkStatusDescription)]
		string? EReceiptLinkStatus = null,
		[property: System.ComponentModel.Description(LinkDescription)]
		string? EReceiptLink = null);

	/// <summary>
	/// Product shape in the details view; it has the same fields as PrintReceiptProduct, so a
	/// posted item and its stored row line up one to one.
	/// </summary>
	public record ReceiptProductDto(
		string Sku,
		string Name,
		decimal PriceBrutto,
		decimal Quantity,
		decimal TaxRate,
		bool IsPackaging);

	/// <summary>
	/// Adds the filter and seven endpoints to one group and returns the original builder so startup
	/// code can chain further calls. The OpenAPI helpers are called in static form through the
	/// alias, so each summary is applied first and the description call wraps that result.
	/// </summary>
	public static IEndpointRouteBuilder MapReceiptsApi(this IEndpointRouteBuilder endpoints)
	{
		// Every route below is relative to this prefix and carries the "Paragony" tag in the
		// generated docs.
		RouteGroupBuilder group = endpoints.MapGroup("/api/receipts").WithTags("Paragony");
		// Runs before every handler in the group. The checks run in a fixed order and the first
		// failure ends the request: quiet window (503), API switched off (503), then the key check
		// (401). Only when all of them pass does next invoke the handler.
		group.AddEndpointFilter(async (ctx, next) =>
		{
			HttpContext http = ctx.HttpContext;
			IServiceProvider sp = http.RequestServices;

			// Checked before fiscal settings are read, so during the quiet window every call gets
			// 503 whatever the key or the API switch.
			if (sp.GetRequiredService<SqlQuietWindowState>().IsActive)
				return Results.Problem(
					"Aplikacja jest w zaplanowanym oknie wstrzymania połączeń z bazą. Spróbuj ponownie po jego zakończeniu.",
					statusCode: 503,
					title: "Okno konserwacji bazy");

			// Read on each request; both ApiEnabled and ApiRequireKey below come from this single
			// read.
			FenteBex.Printers.FiscalUserSettings settings =
				sp.GetRequiredService<FenteBex.MAUI.Shared.FiscalHelper.FiscalSettingsResolver>().GetFiscalUserSettings();
			if (!settings.ApiEnabled)
				return Results.Problem("Włącz w Ustawieniach → API (przełącznik „Włącz API”).", statusCode: 503, title: "API wyłączone");

			// The indexer on a missing header yields an empty value, so presentedKey is an empty
			// string here rather than null when X-Api-Key is absent.
			string? presentedKey = http.Request.Headers["X-Api-Key"].ToString();
			// The Authorization header is consulted only when X-Api-Key is absent altogether, so
			// an X-Api-Key header that is present but empty still wins. Example: "Bearer  abc "
			// loses its 7-character "Bearer " prefix and is trimmed to "abc"; any other scheme
			// leaves the key empty.
			if (!http.Request.Headers.ContainsKey("X-Api-Key"))
			{
				string auth = http.Request.Headers.Authorization.ToString();
				if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
					presentedKey = auth[7..].Trim();
			}

			ApiKeyService keys = sp.GetRequiredService<ApiKeyService>();
			// An empty string counts as no key.
			bool haveKey = !string.IsNullOrEmpty(presentedKey);

			// Validation runs when a key is mandatory or when the client sent one anyway. With the
			// requirement off, a request without a key passes. A request with an invalid key also
			// passes, only without a key name attached.
			if (settings.ApiRequireKey || haveKey)
			{
				ApiKeyValidation validation = await keys.ValidateAsync(presentedKey, http.RequestAborted);
				// Rejection applies only when keys are required. The detail message depends on
				// HasActiveKeys, asking the caller to send a valid key, or saying that a key must
				// first be generated when none is active.
				if (settings.ApiRequireKey && validation.Identity is null)
				{
					// Odrzucone — zapisz w dzienniku API, z przyczyną (błędny/wygasły klucz, brak klucza).
					sp.GetRequiredService<ApiUsageLog>().Rejected(http, validation.RejectionReason);
					return Results.Problem(
						validation.HasActiveKeys
							? "Dołącz prawidłowy klucz API do zapytania."
							: "Wygeneruj klucz w Ustawieniach → API.",
						statusCode: 401,
						title: "Brak lub nieprawidłowy klucz API");
				}
				// Runs for any valid key, required or not, so usage is recorded whenever a client
				// authenticates. A missing remote address is passed on as null.
				if (validation.Identity is { } id)
				{
					// Udane — nazwa klucza do żądania i zapis użycia klucza.
					http.Items["ApiKeyName"] = id.Name;
					keys.RecordUsage(id, http.Connection.RemoteIpAddress?.ToString());
				}
			}

			// Every check passed; the handler's result is returned unchanged.
			return await next(ctx);
		});

		// Drukuje nowy paragon.
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapPost("/", PrintAsync),
				"Wystaw nowy paragon"),
			"Buduje paragon z body, zapisuje w bazie (Source=API), wywołuje drukarkę\r\n" +
			"(aktualnie skonfigurowaną w UI lub override z pola `printer`).\r\n" +
			"\r\n" +
			"Po sukcesie zwraca `receiptId`. eParagon dociera asynchronicznie z serwera\r\n" +
			"fiskalnego WelviRo przez WebSocket — sprawdzaj GET `/api/receipts/{id}`\r\n" +
			"po 1–2 sekundach. Gdy `hasPrinterEreceiptResponse=true`, PDFy są gotowe pod\r\n" +
			"`/api/receipts/{id}/paragon.pdf` i `/api/receipts/{id}/jws.pdf`.\r\n" +
			"\r\n" +
			"Tryb papierowy (`bypassEParagon=true`): drukarka drukuje na rolce,\r\n" +
			"eParagon NIE powstaje (brak PDF).\r\n" +
			"\r\n" +
			"Link do e-paragonu (licencja white label, opcja „Link do e-paragonu” włączona w\r\n" +
			"Personalizacji): `eReceiptLinkStatus` = `Pending` — link powstaje w tle po dotarciu\r\n" +
			"eParagonu. Gotowy link odczytasz z GET `/api/receipts/{id}` (pola `eReceiptLinkStatus`\r\n" +
			"i `eReceiptLink`). Opcja wyłączona = oba pola `null`.\r\n" +
			"\r\n" +
			"Ochrona przed podwójnym paragonem (409, bez druku): ten sam `receiptId` ma już numer\r\n" +
			"fiskalny; albo — przy włączonej opcji „Nie fiskalizuj drugiego paragonu do tego samego\r\n" +
			"zamówienia” (domyślnie włączona) — inny paragon tego samego `orderNumber` ma już numer\r\n" +
			"fiskalny. Odpowiedź zawiera `receiptId` i `receiptNumber` istniejącego paragonu (oraz\r\n" +
			"`orderNumber`). Pusty `orderNumber` nie jest porównywany z innymi zamówieniami.");

		// Lista ostatnich paragonów.
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapGet("/", ListReceiptsAsync),
				"Lista ostatnich paragonów"),
			"Sortowanie po dacie dodania DESC. Parametr `limit` domyślnie 50, max 500. " +
			"Każdy wpis ma też stan linku do e-paragonu (`eReceiptLinkStatus`, `eReceiptLink`).");

		// Szczegóły paragonu.
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapGet("/{id}", GetReceiptAsync),
				"Szczegóły paragonu (nagłówek + pozycje)"),
			"Pola linku do e-paragonu (strona ereceipt-links.example, licencja white label):\r\n" +
			"`eReceiptLinkStatus` — `null` (linku nie zlecano, np. opcja wyłączona), `Pending` (tworzy się\r\n" +
			"albo program ponawia po chwilowym błędzie — najwyżej 24 h), `Ready` (gotowy — link w\r\n" +
			"`eReceiptLink`), `Failed` (nie udało się), `Revoked` (sprzedawca unieważnił link).\r\n" +
			"`eReceiptLink` — adres https://ereceipt-links.example/… tylko przy `Ready`, inaczej `null`.");

		// PDF e-paragonu — graficzny (z logo personalizacji).
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapGet("/{id}/paragon.pdf", GetParagonPdfAsync),
				"Graficzny PDF e-paragonu"),
			"Wygenerowany z payload-u JWS. Zwraca 404 gdy eParagon jeszcze nie dotarł. " +
			"Stan linku do e-paragonu w nagłówkach `X-EReceipt-Link-Status` i `X-EReceipt-Link` (gdy gotowy).");

		// PDF z JWS — dowód fiskalny.
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapGet("/{id}/jws.pdf", GetJwsPdfAsync),
				"PDF z technicznym tokenem JWS"),
			"Surowy token JWS opakowany w PDF — dowód fiskalny dla urzędu. " +
			"Stan linku do e-paragonu w nagłówkach `X-EReceipt-Link-Status` i `X-EReceipt-Link` (gdy gotowy).");

		// JWS jako text/plain.
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapGet("/{id}/jws", GetJwsAsync),
				"Czysty token JWS (text/plain)"),
			"Diagnostyczny — przydatny do weryfikacji podpisu lub dekodowania payload-u. " +
			"Stan linku do e-paragonu w nagłówkach `X-EReceipt-Link-Status` i `X-EReceipt-Link` (gdy gotowy).");

		// JSON z drukarki.
		OpenApiRouteHandlerBuilderExtensions.WithDescription(
			OpenApiRouteHandlerBuilderExtensions.WithSummary(
				group.MapGet("/{id}/printer-response", GetPrinterResponseAsync),
				"Surowa odpowiedź drukarki (JSON)"),
			"Zawiera zwrócony przez drukarkę JSON eParagonu — używany do diagnostyki problemów.");

		// Returns the outer builder, not the group, so the filter is not exposed to further
		// configuration by the caller.
		return endpoints;
	}

	/// <summary>
	/// Handles POST /. It validates the product list, builds the optional printer override and the
	/// receipt, calls IssueAsync, then maps its status to a response. Double-receipt and pending
	/// statuses return 409 without printing, rejections return 400 or 402, and communication
	/// failures return 500. Every other case returns 200 with the printer's own success flag and
	/// outcome.
	/// </summary>
	private static async Task<IResult> PrintAsync(
		[FromBody] PrintReceiptRequest req,
		ReceiptIssuingService issuing,
		ILoggerFactory loggerFactory,
		HttpContext ctx)
	{
		// Fixed category name; the same logger is handed to the issuing service through the
		// options below.
		ILogger log = loggerFactory.CreateLogger("ReceiptsApi.Print");

		// Rejects an omitted or empty list with 400 before any printer or database work.
		if (req.Products is null || req.Products.Count == 0)
			return Results.BadRequest(new { error = "Lista 'products' jest pusta." });

		// Override drukarki — jeśli nie podano, ReceiptIssuingService użyje skonfigurowanej w UI.
		PrinterConnectionDetails? printerOverride = null;
		// Always an IP connection built from the request fields. SetPrinterConnector attaches a
		// connector that logs under the PrinterConnector category.
		if (req.Printer is not null)
		{
			printerOverride = new PrinterConnectionDetails
			{
				PrinterProtocol = req.Printer.Protocol,
				ConnectionType = ConnectionType.Ip,
				IpAddress = req.Printer.IpAddress,
				IpPort = req.Printer.IpPort,
				MaxLineLength = req.Printer.MaxLineLength,
				eParagonActive = req.Printer.EParagonActive,
				CashierName = req.Printer.CashierName,
				MachineNumber = req.Printer.MachineNumber,
				SerialNumber = req.Printer.SerialNumber
			};
			printerOverride.SetPrinterConnector(loggerFactory.CreateLogger<PrinterConnector>());
		}

		// Only null is replaced; a client-supplied value, even an empty one, is used as given. A
		// generated id is "API" plus 32 hex digits cut to 12 characters in total, so "API" is
		// followed by the first 9 digits of the GUID, e.g. "API3f2a9c1b7".
		string receiptId = req.ReceiptId ?? $"API{Guid.NewGuid():N}"[..12];

		// Each product row gets the same receiptId so it belongs to this receipt. A missing
		// BypassEParagon becomes false, a missing NIP becomes an empty string, DateAdd uses local
		// time and the currency is fixed to PLN.
		FenteBex.Printers.Models.Receipt receipt = new()
		{
			PriceCurrency = "PLN",
			ReceiptId = receiptId,
			OrderNumber = req.OrderNumber,
			ReceiptFullNr = "API",
			DateAdd = DateTime.Now,
			BypassEParagon = req.BypassEParagon ?? false,
			PaymentMethod = req.PaymentMethod,
			Nip = req.Nip ?? "",
			BuyerEmail = req.BuyerEmail,
			Source = "API",
			Products = req.Products.Select(p => new FenteBex.Printers.Models.ReceiptProduct
			{
				Sku = p.Sku,
				Name = p.Name,
				PriceBrutto = p.PriceBrutto,
				Quantity = p.Quantity,
				TaxRate = p.TaxRate,
				IsPackaging = p.IsPackaging,
				ReceiptId = receiptId
			}).ToList()
		};

		// Wystawienie przez ReceiptIssuingService — serwis pilnuje też reguł
		// chroniących przed podwójnym paragonem.
		ReceiptIssueResult result = await issuing.IssueAsync(receipt, new ReceiptIssueOptions(
			PrinterOverride: printerOverride,
			EnsureEReceiptListener: true,
			Logger: log,
			LogPrefix: "ReceiptsApi",
			ErrorId: ctx.TraceIdentifier),
			ctx.RequestAborted);

		// Only these four statuses can end the request here. Any other status, and
		// SameOrderReceipt without block details, continue to the error and printer-response
		// checks below.
		switch (result.Status)
		{
			case ReceiptIssueStatus.Rejected:
				// A license rejection maps to 402 with the service message appended to a fixed
				// sentence; every other rejection maps to 400 with the service message as the
				// detail.
				return result.RejectReason == ReceiptRejectReason.License
					? Results.Problem("Fiskalizacja przez API wymaga aktywnej licencji AB eParagon. " + result.Message,
						statusCode: 402, title: "Brak ważnej licencji")
					: Results.Problem(result.Message, statusCode: 400, title: "Weryfikacja paragonu");
			// The same receiptId already has a fiscal number. The 409 carries that number so the
			// client can fetch the existing receipt instead of printing again.
			case ReceiptIssueStatus.AlreadyIssued:
				return Results.Conflict(new
				{
					error = "Paragon o tym receiptId jest już zafiskalizowany — nie drukuję go ponownie.",
					receiptId,
					receiptNumber = result.FiscalNumber
				});
			// The 409 names the receipt that already holds a fiscal number for this order, using
			// its id and fiscal number rather than the ones from this request.
			case ReceiptIssueStatus.SameOrderReceipt:
				SameOrderReceiptBlock? existing = result.SameOrder;
				// With no block details the case breaks out of the switch and the request
				// continues as if no conflict had been found.
				if (existing is not null)
					return Results.Conflict(new
					{
						error = existing.CustomerMessage,
						receiptId = existing.ExistingReceiptId,
						receiptNumber = existing.ExistingFiscalId,
						orderNumber = existing.OrderNumber
					});
				break;
			// The receipt was already printed and is waiting for its e-receipt. Only the id is
			// returned, together with a message telling the client not to retry.
			case ReceiptIssueStatus.ElzabPending:
				return Results.Conflict(new
				{
					error = "Paragon został już wystawiony i czeka na e-paragon z drukarki. Nie ponawiaj fiskalizacji.",
					receiptId
				});
		}

		// Bez błędu komunikacji mamy odpowiedź drukarki (jej treść błędu też opisuje Outcome).
		if (result.Error is not null || result.PrinterResponse is null)
		{
			// Szczegóły błędu nie trafiają do klienta API — tylko traceId.
			return Results.Problem(
				"Nie udało się wykonać operacji drukarki. Sprawdź dziennik programu.",
				statusCode: 500,
				title: "Błąd drukarki",
				extensions: new Dictionary<string, object?> { ["traceId"] = ctx.TraceIdentifier });
		}

		// EffectiveOutcome drives both the Outcome field and the retry hint appended to the
		// message. NotPrintedRetry appends that a retry is fine after about 30 s, and Unknown
		// appends a warning not to retry until the printer has been checked. Printed and Failed
		// keep the printer's message unchanged.
		PrintOutcome outcome = result.PrinterResponse.EffectiveOutcome;
		// Komunikat uwzględnia Outcome — klient nie powinien bezpowrotnie ponawiać żądania,
		// gdy paragon mógł zostać wystawiony (NotPrintedRetry vs Unknown).
		string message = outcome switch
		{
			PrintOutcome.NotPrintedRetry => result.PrinterResponse.Message +
				" Paragon NIE został wystawiony — możesz bezpiecznie ponowić żądanie (najlepiej po ok. 30 s).",
			PrintOutcome.Unknown => result.PrinterResponse.Message +
				" Nie wiadomo, czy paragon został wystawiony — NIE ponawiaj żądania, dopóki nie sprawdzisz w drukarce, czy paragon dla tego zamówienia istnieje.",
			_ => result.PrinterResponse.Message
		};

		// Built from the incoming request's scheme and host, so the returned URLs point back at
		// the address the client used.
		string baseUrl = $"{ctx.Request.Scheme}://{ctx.Request.Host}";
		// Status 200 even when Success is false. The PDF URLs are set only on success, while the
		// details URL is always set, and the PDF URLs can still answer 404 until the e-receipt
		// arrives.
		return Results.Ok(new PrintReceiptResponse(
			ReceiptId: receiptId,
			OrderNumber: req.OrderNumber,
			Success: result.PrinterResponse.Sucess,
			PrinterReceiptNumber: result.PrinterResponse.ReceiptNumber,
			Message: message,
			ParagonPdfUrl: result.PrinterResponse.Sucess ? $"{baseUrl}/api/receipts/{receiptId}/paragon.pdf" : null,
			JwsPdfUrl: result.PrinterResponse.Sucess ? $"{baseUrl}/api/receipts/{receiptId}/jws.pdf" : null,
			ReceiptDetailsUrl: $"{baseUrl}/api/receipts/{receiptId}",
			Outcome: outcome.ToString(),
			EReceiptLinkStatus: result.LinkStatus));
	}

	/// <summary>
	/// Lists the newest receipts by DateAdd in a single projected query, then adds the link state
	/// in memory per row.
	/// </summary>
	private static async Task<IResult> ListReceiptsAsync(
		IDbContextFactory<ApplicationDbContext> dbFactory,
		EReceiptLinkService linkService,
		[FromQuery] int limit = 50)
	{
		// Out-of-range values reset to the default rather than being clamped: 0 or 600 become 50,
		// while 500 stays 500.
		if (limit <= 0 || limit > 500) limit = 50;
		// A fresh context per call; it is disposed when the method returns, after the rows have
		// been materialized.
		await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync();
		// ProductsCount is computed in the query, so product rows are never loaded. Link is a
		// partial Receipt holding only the id, the currency and the link columns; its other fields
		// stay at defaults, so it must serve only for describing the link.
		var raw = await db.Receipts
			.AsNoTracking()
			.OrderByDescending(r => r.DateAdd)
			.Take(limit)
			.Select(r => new
			{
				r.ReceiptId,
				r.OrderNumber,
				r.ReceiptFullNr,
				r.FiscalId,
				r.DateAdd,
				r.FiscalizationDate,
				r.Source,
				r.BypassEParagon,
				HasPrinterEreceiptResponse = r.PrinterEreceiptResponse != null,
				ProductsCount = r.Products!.Count,
				Link = new FenteBex.Printers.Models.Receipt
				{
					// Pola używane przez EReceiptLinkService.DescribeForApi.
					PriceCurrency = "PLN",
					ReceiptId = r.ReceiptId,
					LinkSecret = r.LinkSecret,
					LinkObjectKey = r.LinkObjectKey,
					LinkUploadedAt = r.LinkUploadedAt,
					LinkRevokedAt = r.LinkRevokedAt,
					LinkError = r.LinkError,
					LinkNextRetryAt = r.LinkNextRetryAt,
					LinkRequestedAt = r.LinkRequestedAt
				}
			})
			.ToListAsync();
		// Pamięć po stronie .NET — stan linku liczony, nie mapowany do SQL-a.
		var result = raw.Select(x =>
		{
			// Called once per row after the query has run; its Status and Link go straight into
			// the last two positional arguments.
			var link = linkService.DescribeForApi(x.Link);
			return new ReceiptListItem(
				x.ReceiptId, x.OrderNumber, x.ReceiptFullNr, x.FiscalId,
				x.DateAdd, x.FiscalizationDate, x.Source, x.BypassEParagon,
				x.HasPrinterEreceiptResponse, x.ProductsCount,
				link.Status, link.Link);
		}).ToList();
		// An empty table yields 200 with an empty array.
		return Results.Ok(result);
	}

	/// <summary>
	/// Loads the receipt with its products included because ToDetails maps them; an unknown id
	/// returns 404 with an empty body.
	/// </summary>
	private static async Task<IResult> GetReceiptAsync(
		string id,
		IDbContextFactory<ApplicationDbContext> dbFactory,
		EReceiptLinkService linkService)
	{
		await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync();
		var r = await db.Receipts.AsNoTracking()
			.Include(x => x.Products)
			.FirstOrDefaultAsync(x => x.ReceiptId == id);
		return r is null ? Results.NotFound() : Results.Ok(ToDetails(r, linkService));
	}

	/// <summary>
	/// Maps an entity to the details record. A null Products collection yields an empty list, and
	/// HasPrinterEreceiptResponse is true whenever a response is stored at all.
	/// </summary>
	public static ReceiptDetails ToDetails(FenteBex.Printers.Models.Receipt r, EReceiptLinkService linkService)
	{
		var link = linkService.DescribeForApi(r);
		return new ReceiptDetails(
			r.ReceiptId, r.OrderNumber, r.ReceiptFullNr, r.FiscalId,
			r.DateAdd, r.FiscalizationDate, r.PaymentMethod, r.Nip,
			r.Source, r.BypassEParagon, r.EmailDelivery, r.BuyerEmail,
			r.EmailSentAt, r.EmailSentError,
			r.PrinterEreceiptResponse is not null,
			(r.Products ?? new()).Select(p => new ReceiptProductDto(
				p.Sku, p.Name, p.PriceBrutto, p.Quantity, p.TaxRate, p.IsPackaging)).ToList(),
			link.Status, link.Link);
	}

	/// <summary>Nagłówki ze stanem linku do e-paragonu — do odpowiedzi na żądanie PDF-a.</summary>
	public static void AddLinkHeaders(HttpContext ctx, FenteBex.Printers.Models.Receipt r,
		EReceiptLinkService linkService)
	{
		// Writes to the live response headers, so it must run before the result is executed. Each
		// header is added only when its value is non-null, so a receipt without a link request
		// gets neither header.
		var link = linkService.DescribeForApi(r);
		if (link.Status is not null)
			ctx.Response.Headers["X-EReceipt-Link-Status"] = link.Status;
		if (link.Link is not null)
			ctx.Response.Headers["X-EReceipt-Link"] = link.Link;
	}

	/// <summary>
	/// Returns the JWS as plain text. An unknown id gives a bare 404, and a receipt without a
	/// stored printer response gives a 404 with a JSON error. If no JWS can be extracted, the reply
	/// is 200 with an empty body.
	/// </summary>
	private static async Task<IResult> GetJwsAsync(
		string id,
		IDbContextFactory<ApplicationDbContext> dbFactory,
		EReceiptLinkService linkService,
		HttpContext ctx)
	{
		var r = await LoadReceiptAsync(id, dbFactory);
		if (r is null) return Results.NotFound();

		// eParagon dociera asynchronicznie — gdy jeszcze nie ma JSON-a z drukarki, brak JWS.
		if (string.IsNullOrEmpty(r.PrinterEreceiptResponse))
			return Results.NotFound(new { error = "Brak eParagonu w bazie — jeszcze nie dotarł z serwera fiskalnego lub paragon papierowy." });

		// GetJWS needs a protocol; it is taken from the stored JSON, not from the current printer
		// settings.
		var protocol = DetectProtocolFromResponse(r.PrinterEreceiptResponse!);
		string? jws = r.GetJWS(protocol);
		AddLinkHeaders(ctx, r, linkService);
		return Results.Text(jws ?? "", "text/plain");
	}

	/// <summary>
	/// Builds the visual PDF. It sets the link headers first, then reads the BDO from fiscal
	/// settings, extracts the JWS and takes the logo and white-label flag from personalization.
	/// </summary>
	private static async Task<IResult> GetParagonPdfAsync(
		string id,
		IDbContextFactory<ApplicationDbContext> dbFactory,
		FenteBex.MAUI.Shared.FiscalHelper.FiscalSettingsResolver settingsResolver,
		PersonalizationService personalization,
		EReceiptLinkService linkService,
		HttpContext ctx,
		ILoggerFactory loggerFactory)
	{
		var r = await LoadReceiptAsync(id, dbFactory);
		if (r is null) return Results.NotFound();
		if (string.IsNullOrEmpty(r.PrinterEreceiptResponse))
			return Results.NotFound(new { error = "Brak eParagonu w bazie — jeszcze nie dotarł z serwera fiskalnego." });

		AddLinkHeaders(ctx, r, linkService);

		// BDO sprzedawcy z ustawień fiskalnych.
		string bdo = settingsResolver.GetFiscalUserSettings().BDO;
		// Same protocol inference and JWS extraction as in GetJwsAsync.
		var protocol = DetectProtocolFromResponse(r.PrinterEreceiptResponse!);
		string? jws = r.GetJWS(protocol);

		// Read at request time, so a repeated download reflects the current branding rather than
		// the branding at issue time.
		var (logo, whiteLabel) = personalization.ResolveForPdf();
		// Graficzny PDF z ReceiptPdf (logo, BDO, white label); note = dołączenie aneksu technicznego.
		string pdf = FenteBex.MAUI.Shared.Services.EReceiptTechnicalPdf.BuildVisualisation(
			note => FenteBex.MAUI.Shared.Services.Pdf.ReceiptPdf.ConvertJWSPayloadToBase64PDF(
				jws!, r.OrderNumber, bdo, logo, whiteLabel, embeddedEReceiptNote: note),
			FenteBex.MAUI.Shared.Services.EReceiptTechnicalPdf.PickOriginal(r.PrinterEreceiptResponse, jws),
			loggerFactory.CreateLogger("FenteBex.MAUI.Web.Api.ReceiptsApi"));
		// BuildVisualisation returns base64, which is decoded to bytes here. The file name comes
		// from the order number, so order "A17" downloads as paragon-A17.pdf.
		return Results.File(Convert.FromBase64String(pdf), "application/pdf", $"paragon-{r.OrderNumber}.pdf");
	}

	/// <summary>
	/// Builds the technical PDF from the stored printer response and the JWS. Only the white-label
	/// flag from personalization is used, and the logo is discarded.
	/// </summary>
	private static async Task<IResult> GetJwsPdfAsync(
		string id,
		IDbContextFactory<ApplicationDbContext> dbFactory,
		PersonalizationService personalization,
		EReceiptLinkService linkService,
		HttpContext ctx,
		ILoggerFactory loggerFactory)
	{
		var r = await LoadReceiptAsync(id, dbFactory);
		if (r is null) return Results.NotFound();
		if (string.IsNullOrEmpty(r.PrinterEreceiptResponse))
			return Results.NotFound(new { error = "Brak eParagonu w bazie." });

		AddLinkHeaders(ctx, r, linkService);

		var protocol = DetectProtocolFromResponse(r.PrinterEreceiptResponse!);
		string? jws = r.GetJWS(protocol);

		var (_, whiteLabel) = personalization.ResolveForPdf();
		// BuildForReceipt also returns base64; order "A17" downloads as jws-A17.pdf.
		byte[] pdf = Convert.FromBase64String(FenteBex.MAUI.Shared.Services.EReceiptTechnicalPdf.BuildForReceipt(
			r.PrinterEreceiptResponse!, jws!, whiteLabel));
		return Results.File(pdf, "application/pdf", $"jws-{r.OrderNumber}.pdf");
	}

	/// <summary>
	/// Checks root properties in a fixed order and the first match wins: "eparagon" gives NOVITUS,
	/// then "data" gives POSNET, then "IDZ" or "JWS" gives ELZAB. A root holding both "data" and
	/// "eparagon" counts as NOVITUS.
	/// </summary>
	private static FenteBex.Printers.PrinterProtocol DetectProtocolFromResponse(string response)
	{
		// Invalid JSON, or a root that is not an object (TryGetProperty throws then), ends in the
		// catch and falls through to the NOVITUS default, as does an object with none of the keys.
		try
		{
			using JsonDocument doc = JsonDocument.Parse(response);
			var root = doc.RootElement;
			if (root.TryGetProperty("eparagon", out _)) return FenteBex.Printers.PrinterProtocol.NOVITUS;
			if (root.TryGetProperty("data", out _)) return FenteBex.Printers.PrinterProtocol.POSNET;
			if (root.TryGetProperty("IDZ", out _) || root.TryGetProperty("JWS", out _))
				return FenteBex.Printers.PrinterProtocol.ELZAB;
		}
		catch { }
		return FenteBex.Printers.PrinterProtocol.NOVITUS;
	}

	/// <summary>
	/// Returns the stored string verbatim as application/json without parsing it, so malformed
	/// content is passed through unchanged.
	/// </summary>
	private static async Task<IResult> GetPrinterResponseAsync(
		string id,
		IDbContextFactory<ApplicationDbContext> dbFactory)
	{
		var r = await LoadReceiptAsync(id, dbFactory);
		if (r is null) return Results.NotFound();
		if (string.IsNullOrEmpty(r.PrinterEreceiptResponse))
			return Results.NotFound(new { error = "Brak odpowiedzi drukarki w bazie." });
		return Results.Text(r.PrinterEreceiptResponse!, "application/json");
	}

	/// <summary>
	/// Loads the receipt header only, without tracking and without products. The context is
	/// disposed before callers read the entity, and the callers here use only header fields and the
	/// stored response.
	/// </summary>
	private static async Task<FenteBex.Printers.Models.Receipt?> LoadReceiptAsync(
		string id, IDbContextFactory<ApplicationDbContext> dbFactory)
	{
		await using ApplicationDbContext db = await dbFactory.CreateDbContextAsync();
		return await db.Receipts.AsNoTracking().FirstOrDefaultAsync(x => x.ReceiptId == id);
	}
}
