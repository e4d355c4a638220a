using MidaDex.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Options;

namespace MidaDex.Components.Pages;

/// <summary>
/// Przeglądarka logów jako routowalna strona (<c>/admin/logi</c>) — cienki wrapper
/// nad komponentem <see cref="LogBrowser"/>.
/// </summary>
[Route("/admin/logi")]
public class LogBrowserPage : ComponentBase
{
    /// <summary>
    /// Opcje MidaDex: gdy włączone jest <c>InteractiveServer</c>, przeglądarka jest
    /// renderowana w trybie <c>RenderMode.InteractiveServer</c>.
    /// </summary>
    [Inject] private IOptions<MidaDexOptions> MidaDexOptions { get; set; } = default!;

    /// <summary>
    /// The two branches use different sequence numbers (0 and 1) so the renderer treats the
    /// interactive and static forms as distinct frames rather than diffing one into the other.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (MidaDexOptions.Value.InteractiveServer)
        {
            __builder.OpenComponent<LogBrowser>(0);
            // Applies InteractiveServer only to this LogBrowser instance; the page itself keeps
            // whatever render mode its host gives it.
            __builder.AddComponentRenderMode(RenderMode.InteractiveServer);
            __builder.CloseComponent();
            return;
        }
        __builder.OpenComponent<LogBrowser>(1);
        __builder.CloseComponent();
    }
}
