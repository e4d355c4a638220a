/*
 * Answers the /kasa/towary route by redirecting to the manager's products page as soon as it
 * initializes. Its own render only sets the page title.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace FenteBex.MAUI.Shared.Pages.Kasa;

[Route("/kasa/towary")]
public class PosProducts : ComponentBase
{
    [Inject] private NavigationManager Nav { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "Towary kasy - Contoso eParagon")));
        builder.CloseComponent();
    }

    /// <summary>
    /// replace: true swaps the current history entry, so Back skips this route. forceLoad: false
    /// keeps the navigation inside the app.
    /// </summary>
    protected override void OnInitialized() => Nav.NavigateTo("kasa/kierownik/towary", forceLoad: false, replace: true);
}
