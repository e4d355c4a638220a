/*
 * Shows update prompts outside Web mode, based on the state held by VersionCheckService. When an
 * update is available and forced, it shows a blocking overlay; otherwise, while an update is
 * available, it shows a dismissible banner. The style block is emitted on every render, even when
 * nothing else shows. The component re-renders when ApplicationLockService raises its lock event,
 * re-reading the version state, and both update buttons open the download page through the same
 * handler.
 */
using FenteBex.MAUI.Shared;
using FenteBex.MAUI.Shared.Services;
using CalmeZa.Shared.License;
using VersionCheckService = FenteBex.MAUI.Shared.Services.VersionCheckService;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Components
{
    /// <summary>
    /// Komponent wyświetlający powiadomienia o dostępnych aktualizacjach
    /// </summary>
    public class UpdateNotification : ComponentBase, IDisposable
    {
        [Inject] private ILogger<UpdateNotification> Logger { get; set; }
        /// <summary>
        /// Only used to read the application mode for IsWebMode.
        /// </summary>
        [Inject] private IFormFactor FormFactor { get; set; }
        [Inject] private ApplicationLockService LockService { get; set; }
        [Inject] private VersionCheckService VersionService { get; set; }

        /// <summary>
        /// Per-instance and stored nowhere else, so the banner returns when a new instance of this
        /// component is created. It never hides the forced-update overlay.
        /// </summary>
        private bool dismissed = false;

        /// <summary>
        /// Czy aplikacja jest w trybie Web (nie powinna niczego wyświetlać)
        /// </summary>
        private bool IsWebMode => FormFactor.GetApplicationMode() == "Web";

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!IsWebMode)
            {
                // A forced update wins over the banner. Example: ForceUpdate true with
                // IsUpdateAvailable true gives the overlay. ForceUpdate true with
                // IsUpdateAvailable false falls through and shows nothing, because the banner also
                // needs an available update.
                if (VersionService.ForceUpdate && VersionService.IsUpdateAvailable)
                {
                    BuildUpdateModal(builder);
                }
                else if (VersionService.IsUpdateAvailable && !dismissed)
                {
                    BuildUpdateBanner(builder);
                }
            }

            // Sequence 44 is above every number used by the overlay builder (0-21) and the banner
            // builder (22-43), so all call sites keep distinct sequence numbers for Blazor's diff.
            builder.AddMarkupContent(44, Styles);
        }

        /// <summary>
        /// Okno wymuszonej aktualizacji
        /// </summary>
        private void BuildUpdateModal(RenderTreeBuilder builder)
        {
            // The overlay has no close or dismiss control, so the download button is the only
            // action offered. It is rebuilt on every render while both flags stay true.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "update-overlay");

            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "class", "update-modal");
            builder.AddMarkupContent(4, "<div class=\"update-icon\">\u26A0\uFE0F</div>");
            builder.AddMarkupContent(5, "<h2>Wymagana aktualizacja</h2>");

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "class", "version-info");
            builder.OpenElement(8, "span");
            builder.AddAttribute(9, "class", "version-current");
            // The left side shows the version of the assembly containing this component. The right
            // side shows the version reported by the check, and renders empty when
            // CurrentVersionInfo is null.
            builder.AddContent(10, GetCurrentVersion());
            builder.CloseElement();
            builder.AddMarkupContent(12, "<span class=\"arrow\">→</span>");
            builder.OpenElement(13, "span");
            builder.AddAttribute(14, "class", "version-new");
            builder.AddContent(15, VersionService.CurrentVersionInfo?.Version);
            builder.CloseElement();
            builder.CloseElement();

            // Passed as raw markup so the br tag renders as a line break rather than as escaped
            // text.
            builder.AddMarkupContent(17,
                "<p class=\"update-message\">Aplikacja wymaga aktualizacji do najnowszej wersji.\n" +
                "<br>Pobierz i zainstaluj aktualizację, aby kontynuować.</p>");

            builder.OpenElement(18, "button");
            builder.AddAttribute(19, "class", "btn-update");
            builder.AddAttribute(20, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadUpdate));
            builder.AddContent(21, "Pobierz aktualizację");
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// Banner opcjonalnej aktualizacji
        /// </summary>
        private void BuildUpdateBanner(RenderTreeBuilder builder)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "update-banner");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "banner-content");
            builder.AddMarkupContent(26, "<span class=\"banner-icon\">\u2139\uFE0F</span>");
            builder.OpenElement(27, "div");
            builder.AddAttribute(28, "class", "banner-text");
            builder.OpenElement(29, "strong");
            builder.AddContent(30, "Dostępna nowa wersja ");
            // A null CurrentVersionInfo adds empty content, which leaves only the title with its
            // trailing space.
            builder.AddContent(31, VersionService.CurrentVersionInfo?.Version);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(33, "div");
            builder.AddAttribute(34, "class", "banner-actions");
            builder.OpenElement(35, "button");
            builder.AddAttribute(36, "class", "btn-banner btn-primary");
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, DownloadUpdate));
            builder.AddContent(38, "Pobierz");
            builder.CloseElement();
            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "class", "btn-banner btn-secondary");
            // Later only sets the per-instance dismissed flag. The update stays available, so a
            // new instance prompts again, and a forced update still overrides it.
            builder.AddAttribute(42, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, Dismiss));
            builder.AddContent(43, "Później");
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// The service's event holds a reference to this component through the handler, so the
        /// matching unsubscription in Dispose is needed to release it.
        /// </summary>
        protected override void OnInitialized()
        {
            // Subskrybuj blokadę aplikacji
            LockService.ApplicationLocked += OnApplicationLocked;
        }

        /// <summary>
        /// The lock event may be raised outside the renderer's context, so InvokeAsync marshals the
        /// re-render and the returned task is discarded. The event arguments are not used.
        /// </summary>
        private void OnApplicationLocked(object? sender, ApplicationLockedEventArgs e)
        {
            // Odśwież UI po zablokowaniu aplikacji
            _ = InvokeAsync(StateHasChanged);
        }

        /// <summary>
        /// Pobiera bieżącą wersję aplikacji
        /// </summary>
        private string GetCurrentVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? "0.0.0.0";
        }

        /// <summary>
        /// Pobiera aktualizację - otwiera stronę pobierania
        /// </summary>
        private async Task DownloadUpdate()
        {
            // Failures never reach the UI. A false result is logged as a warning and a thrown
            // exception as an error, and no message is shown to the user.
            try
            {
                // Otwórz stronę pobierania
                var success = await VersionService.OpenDownloadPage();
                if (!success)
                {
                    Logger.LogWarning("Nie udało się otworzyć strony pobierania");
                }
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "Błąd podczas otwierania strony pobierania");
            }
        }

        /// <summary>
        /// Zamyka banner aktualizacji
        /// </summary>
        private void Dismiss()
        {
            // Sets the flag and re-renders at once. The next render skips the banner branch, while
            // the overlay branch is unaffected.
            dismissed = true;
            StateHasChanged();
        }

        public void Dispose()
        {
            // Without this, the lock service would keep invoking OnApplicationLocked on a disposed
            // component.
            LockService.ApplicationLocked -= OnApplicationLocked;
        }

        /// <summary>
        /// Emitted on every render, Web mode included. The overlay's z-index of 99999 keeps it
        /// above the banner's 1000. Below 768px wide, the banner stretches between both side
        /// margins and stacks its buttons.
        /// </summary>
        private const string Styles = """
<style>
    /* Overlay dla wymuszonej aktualizacji */
    .update-overlay {
        position: fixed;
        top: 0;
        left: 0;
        right: 0;
        bottom: 0;
        background: rgba(0, 0, 0, 0.75);
        backdrop-filter: blur(8px);
        -webkit-backdrop-filter: blur(8px);
        display: flex;
        align-items: center;
        justify-content: center;
        z-index: 99999;
        padding: 20px;
    }

    .update-modal {
        background: white;
        border-radius: 12px;
        padding: 2rem;
        max-width: 420px;
        width: 100%;
        box-shadow: 0 10px 40px rgba(0, 0, 0, 0.2);
        text-align: center;
        animation: fadeInScale 0.3s ease-out;
    }

    @keyframes fadeInScale {
        from {
            opacity: 0;
            transform: scale(0.9);
        }
        to {
            opacity: 1;
            transform: scale(1);
        }
    }

    .update-icon {
        font-size: 3rem;
        margin-bottom: 1rem;
    }

    .update-modal h2 {
        margin: 0 0 1.5rem 0;
        font-size: 1.5rem;
        font-weight: 600;
        color: #333;
    }

    .version-info {
        display: flex;
        align-items: center;
        justify-content: center;
        gap: 1rem;
        margin-bottom: 1.5rem;
        padding: 1rem;
        background: #f8f9fa;
        border-radius: 8px;
    }

    .version-current {
        font-family: 'Courier New', monospace;
        font-size: 1.1rem;
        color: #6c757d;
        padding: 0.5rem 1rem;
        background: white;
        border-radius: 6px;
        border: 1px solid #dee2e6;
    }

    .arrow {
        font-size: 1.5rem;
        color: var(--global-palette1, #007bff);
    }

    .version-new {
        font-family: 'Courier New', monospace;
        font-size: 1.1rem;
        color: #155724;
        padding: 0.5rem 1rem;
        background: #d4edda;
        border-radius: 6px;
        border: 1px solid #c3e6cb;
        font-weight: 600;
    }

    .update-message {
        color: #666;
        line-height: 1.6;
        margin-bottom: 2rem;
        font-size: 0.95rem;
    }

    .btn-update {
        width: 100%;
        padding: 0.875rem 2rem;
        background: linear-gradient(135deg, var(--global-palette1, #007bff), var(--global-palette2, #0056b3));
        color: white;
        border: none;
        border-radius: 8px;
        font-size: 1rem;
        font-weight: 600;
        cursor: pointer;
        transition: all 0.2s ease;
        box-shadow: 0 2px 8px rgba(0, 123, 255, 0.3);
    }

    .btn-update:hover {
        transform: translateY(-2px);
        box-shadow: 0 4px 12px rgba(0, 123, 255, 0.4);
    }

    .btn-update:active {
        transform: translateY(0);
    }

    /* Banner dla opcjonalnej aktualizacji */
    .update-banner {
        position: fixed;
        top: 20px;
        right: 20px;
        background: white;
        border-radius: 8px;
        padding: 1rem 1.25rem;
        box-shadow: 0 4px 16px rgba(0, 0, 0, 0.15);
        display: flex;
        align-items: center;
        gap: 1rem;
        max-width: 400px;
        z-index: 1000;
        animation: slideIn 0.3s ease-out;
        border-left: 4px solid var(--global-palette1, #007bff);
    }

    @keyframes slideIn {
        from {
            opacity: 0;
            transform: translateX(100%);
        }
        to {
            opacity: 1;
            transform: translateX(0);
        }
    }

    .banner-content {
        display: flex;
        align-items: center;
        gap: 0.75rem;
        flex: 1;
    }

    .banner-icon {
        font-size: 1.5rem;
    }

    .banner-text {
        color: #333;
        font-size: 0.9rem;
    }

    .banner-text strong {
        display: block;
        margin-bottom: 0.25rem;
    }

    .banner-actions {
        display: flex;
        gap: 0.5rem;
    }

    .btn-banner {
        padding: 0.5rem 1rem;
        border: none;
        border-radius: 6px;
        font-size: 0.875rem;
        font-weight: 600;
        cursor: pointer;
        transition: all 0.2s ease;
        white-space: nowrap;
    }

    .btn-primary {
        background: var(--global-palette1, #007bff);
        color: white;
    }

    .btn-primary:hover {
        background: var(--global-palette2, #0056b3);
        transform: translateY(-1px);
    }

    .btn-secondary {
        background: #f8f9fa;
        color: #6c757d;
        border: 1px solid #dee2e6;
    }

    .btn-secondary:hover {
        background: #e9ecef;
    }

    /* Responsive */
    @media (max-width: 768px) {
        .update-modal {
            padding: 1.5rem;
        }

        .update-banner {
            left: 10px;
            right: 10px;
            max-width: none;
        }

        .banner-actions {
            flex-direction: column;
        }
    }
</style>
""";
    }
}
