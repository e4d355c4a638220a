/*
 * Renders a full-screen loading overlay with a spinner and a status text while Visible is true,
 * and nothing at all otherwise. A parent can pass the text in DisplayedText, or SetText can change
 * it and request a re-render from any thread through InvokeAsync.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace FenteBex.MAUI.Shared.Components
{
    public class OverlayComponent : ComponentBase
    {
        /// <summary>
        /// Added as a valueless attribute to every built element and to the raw spinner markup, so
        /// styles keyed on this attribute also match the hand-built tree.
        /// </summary>
        private const string ScopeAttribute = "b-kiylhrzzvk";

        [Parameter]
        public bool Visible { get; set; }

        // Ustawienie wyświetlanego tekstu
        [Parameter]
        public string DisplayedText
        {
            get; set;
        }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            if (!Visible)
            {
                return;
            }

            // Sequence numbers are fixed per call site so Blazor's diff can match elements between
            // renders. Elements 0, 3, 6, 9 and 13 nest in that order, and the five CloseElement
            // calls below close them innermost first.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "overlay");
            builder.AddAttribute(2, ScopeAttribute);

            builder.OpenElement(3, "div");
            builder.AddAttribute(4, "class", "d-flex justify-content-center align-items-center h-100");
            builder.AddAttribute(5, ScopeAttribute);

            builder.OpenElement(6, "div");
            builder.AddAttribute(7, ScopeAttribute);
            builder.AddMarkupContent(8,
                "<div class=\"spinner-grow text-primary m-auto d-block\" role=\"status\" " + ScopeAttribute + ">" +
                "<span class=\"visually-hidden\" " + ScopeAttribute + ">Loading...</span></div>");

            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "class", "bg-success text-dark bg-opacity-25 mt-2 fw-bold fs-5");
            builder.AddAttribute(11, "role", "status");
            builder.AddAttribute(12, ScopeAttribute);
            builder.OpenElement(13, "p");
            builder.AddAttribute(14, "class");
            builder.AddAttribute(15, ScopeAttribute);
            builder.AddContent(16, DisplayedText);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        /// <summary>
        /// If the parent also passes DisplayedText, its next render replaces the text set here.
        /// </summary>
        public async Task SetText(string text)
        {
            DisplayedText = text;
            await InvokeAsync(StateHasChanged);
        }
    }
}
