/*
 * Shows a product thumbnail: the product's image when one can be obtained, otherwise initials on a
 * coloured background. The image source is resolved in OnParametersSetAsync and cached per product
 * id and image path, so re-renders with the same product do not load it again. In Web application
 * mode the image is referenced by a service URL. Otherwise the image store returns a data URI, and
 * an IOException falls back to initials.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components;

namespace FenteBex.MAUI.Shared.Components.KasaManager;

/// <summary>Miniatura towaru w edytorze kierownika:
/// zdjęcie jeśli jest, inaczej kolorowe kółko z inicjałami.</summary>
public class KmThumb : ComponentBase
{
    public const string FallbackColor = "#5d6d7e";

    private string _src;
    private string _loadedFor;

    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "span");
        __builder.AddAttribute(1, "class", "km-thumb " + Class);
        // Background uses the product's own colour, then the category colour, then FallbackColor,
        // taking the first one that PosColors.Parse does not turn into null. It is passed to the
        // stylesheet as a CSS custom property.
        __builder.AddAttribute(2, "style", "--km-thumb-bg: " + Background);
        __builder.AddAttribute(3, "aria-hidden", "true");
        if (_src != null)
        {
            __builder.OpenElement(4, "img");
            __builder.AddAttribute(5, "src", _src);
            __builder.AddAttribute(6, "alt");
            __builder.AddAttribute(7, "loading", "lazy");
            __builder.CloseElement();
        }
        else
        {
            __builder.OpenElement(8, "span");
            __builder.AddAttribute(9, "class", "km-thumb-initials");
            string displayName = Product.DisplayName;
            // A null or empty DisplayName falls back to Name for the initials.
            __builder.AddContent(10, Initials(!string.IsNullOrEmpty(displayName) ? displayName : Product.Name));
            __builder.CloseElement();
        }

        __builder.CloseElement();
    }

    [Parameter] [EditorRequired] public PosProduct Product { get; set; }

    /// <summary>Kolor kategorii — zapasowy, gdy towar nie ma własnego.</summary>
    [Parameter] public string? CategoryColor { get; set; }

    [Parameter] public string? Class { get; set; }

    private string Background =>
        PosColors.Parse(Product.Color) ?? PosColors.Parse(CategoryColor) ?? FallbackColor;

    protected override async Task OnParametersSetAsync()
    {
        // The key combines id and path, so changing either the product or its image starts a new
        // load. Repeated parameter sets with the same key return immediately.
        string key = $"{Product.Id}:{Product.ImagePath}";
        if (key == _loadedFor)
        {
            return;
        }

        _loadedFor = key;
        // With no image path, src is cleared so the initials render. The key is already recorded,
        // so this branch is not repeated for the same product.
        if (Product.ImagePath is null)
        {
            _src = null;
            return;
        }

        if (IsService(Services))
        {
            // tryb usługi: zdjęcie pod adresem usługi
            _src = PosImageStore.ServiceUrl(Product);
            return;
        }

        try
        {
            // Only an IOException is caught, turning a failed read into the initials view. Other
            // exceptions from the store are not handled here.
            _src = await this.Images.GetDataUriAsync(Product.ImagePath, CancellationToken.None);
        }
        catch (System.IO.IOException)
        {
            _src = null;
        }
    }

    /// <summary>Inicjały z dwóch pierwszych słów nazwy (jedno słowo: dwie pierwsze litery), „?" gdy brak.</summary>
    public static string Initials(string name)
    {
        // Splits on the space character only. RemoveEmptyEntries together with TrimEntries
        // guarantees that each word has a first character, and words starting with punctuation are
        // dropped. Examples: "Latte macchiato" → "LM", "Espresso" → "ES", "X" → "X", and null or
        // "" → "?".
        string[] words = (name ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(w => char.IsLetterOrDigit(w[0])).ToArray();
        if (words.Length == 0)
        {
            return "?";
        }

        if (words.Length == 1)
        {
            return words[0].Length <= 1 ? words[0].ToUpperInvariant() : words[0][..2].ToUpperInvariant();
        }

        return $"{char.ToUpperInvariant(words[0][0])}{char.ToUpperInvariant(words[1][0])}";
    }

    [Inject] private IServiceProvider Services { get; set; }

    [Inject] private PosImageStore Images { get; set; }

    public static bool IsService(IServiceProvider services) =>
        (services.GetService(typeof(IFormFactor)) as IFormFactor)?.GetApplicationMode() == "Web";
}
