using Microsoft.Extensions.Logging;
using System.Diagnostics;
using System.Net.Http.Json;
using System.Threading.Tasks;

namespace CalmeZa.Shared.License
{
	/// <summary>
	/// Usługa do sprawdzania dostępności nowej wersji aplikacji
	/// </summary>
	public class VersionCheckService
	{
		private readonly IHttpClientFactory _httpClientFactory;
		private readonly ILogger<VersionCheckService> _logger;
		private const string VersionApiUrl = "https://panel.vendor.example/api/version/";

		/// <summary>
		/// Informacje o aktualnie sprawdzonej wersji
		/// </summary>
		public VersionResponse? CurrentVersionInfo { get; private set; }

		/// <summary>
		/// Czy dostępna jest aktualizacja
		/// </summary>
		public bool IsUpdateAvailable { get; private set; }

		/// <summary>
		/// Czy aktualizacja jest wymagana
		/// </summary>
		public bool ForceUpdate { get; private set; }

		/// <summary>
		/// URL do pobrania nowej wersji
		/// </summary>
		public string? DownloadUrl { get; private set; }

		/// <summary>
		/// Konstruktor usługi sprawdzania wersji
		/// </summary>
		public VersionCheckService(IHttpClientFactory httpClientFactory, ILogger<VersionCheckService> logger)
		{
			_httpClientFactory = httpClientFactory;
			_logger = logger;
		}

		/// <summary>
		/// Sprawdza dostępność nowej wersji aplikacji
		/// </summary>
		/// <param name="applicationName">Nazwa aplikacji</param>
		/// <param name="type">Typ z zestawu, którego wersja jest sprawdzana</param>
		/// <param name="useBeta">Czy używać wersji beta</param>
		/// <returns>True jeśli dostępna jest aktualizacja</returns>
		public async Task<bool> CheckForUpdates(string applicationName, Type type, bool useBeta = false)
		{
			try
			{
				// The version comes from the assembly that holds the given type, so callers pass a
				// type from the application being checked, not from this shared library.
				var currentVersion = GetCurrentVersion(type);
				Console.WriteLine(currentVersion);
				_logger.LogInformation("Sprawdzanie aktualizacji dla aplikacji: {AppName}, aktualna wersja: {CurrentVersion}",
					applicationName, currentVersion);

				var client = _httpClientFactory.CreateClient();
				// The request URL is the base address with the application name appended as is,
				// with no escaping.
				var response = await client.GetFromJsonAsync<VersionResponse>($"{VersionApiUrl}{applicationName}");

				// A null body ends the check before any property is set, so the values from an
				// earlier successful check stay as they were.
				if (response == null)
				{
					_logger.LogWarning("Nie udało się pobrać informacji o wersji dla aplikacji: {AppName}", applicationName);
					return false;
				}

				CurrentVersionInfo = response;
				// useBeta switches both the version and the download link together, so a beta
				// check never offers the stable download.
				var latestVersion = useBeta ? response.VersionBeta : response.Version;
				DownloadUrl = useBeta ? response.DlPathBeta : response.DlPath;
				ForceUpdate = response.ForceUpdate;

				// Porównanie wersji
				IsUpdateAvailable = CompareVersions(currentVersion, latestVersion);

				if (IsUpdateAvailable)
				{
					_logger.LogInformation("Dostępna nowa wersja: {LatestVersion} (aktualna: {CurrentVersion}). Wymuszona aktualizacja: {ForceUpdate}",
						latestVersion, currentVersion, ForceUpdate);
				}
				else
				{
					_logger.LogInformation("Aplikacja jest aktualna (wersja: {CurrentVersion})", currentVersion);
				}

				return IsUpdateAvailable;
			}
			catch (Exception ex)
			{
				// Any failure, including HTTP and JSON errors, is logged and reported as no
				// update, so a missing server never blocks startup.
				_logger.LogError(ex, "Błąd podczas sprawdzania wersji aplikacji");
				return false;
			}
		}

		/// <summary>
		/// Pobiera aktualną wersję aplikacji
		/// </summary>
		/// <returns>Aktualna wersja aplikacji</returns>
		private static string GetCurrentVersion(Type type)
		{
			return type.Assembly.GetName().Version?.ToString() ?? "0.0.0.0";
		}

		/// <summary>
		/// Porównuje dwie wersje aplikacji
		/// </summary>
		/// <param name="currentVersion">Aktualna wersja</param>
		/// <param name="latestVersion">Najnowsza wersja</param>
		/// <returns>True jeśli latestVersion jest nowsza niż currentVersion</returns>
		private static bool CompareVersions(string currentVersion, string latestVersion)
		{
			try
			{
				// Próbujemy sparsować wersje jako Version
				if (System.Version.TryParse(currentVersion, out var current) &&
					System.Version.TryParse(latestVersion, out var latest))
				{
					// Version comparison is numeric per component: 1.10.0 is newer than 1.9.0,
					// which a string comparison would get wrong.
					return latest > current;
				}

				// Jeśli nie uda się sparsować, porównujemy jako stringi
				return string.Compare(latestVersion, currentVersion, StringComparison.OrdinalIgnoreCase) > 0;
			}
			catch
			{
				// W przypadku błędu porównujemy jako stringi
				return string.Compare(latestVersion, currentVersion, StringComparison.OrdinalIgnoreCase) > 0;
			}
		}

		/// <summary>
		/// Otwiera stronę pobierania nowej wersji w przeglądarce
		/// </summary>
		/// <returns>True jeśli udało się otworzyć stronę</returns>
		public async Task<bool> OpenDownloadPage()
		{
			// Returns false until a successful check has set a download link.
			if (string.IsNullOrEmpty(DownloadUrl))
			{
				_logger.LogWarning("Brak adresu URL do pobrania aktualizacji");
				return false;
			}

			try
			{
				// UseShellExecute is needed so the link opens in the default browser instead of
				// being run as a program file.
				var psi = new ProcessStartInfo
				{
					FileName = DownloadUrl,
					UseShellExecute = true
				};

				Process.Start(psi);
				return true;
			}
			catch (Exception ex)
			{
				_logger.LogError(ex, "Błąd podczas otwierania strony pobierania aktualizacji");
				return false;
			}
		}
	}
}
