/*
 * Runs a modifier-picking dialog for one product and turns the picks into a cart line passed to
 * OnAdd. Toggle applies each group's limits as options are clicked. Add checks the whole selection
 * with PosLineBuilder.Check and stops on errors; otherwise it builds the line with quantity and
 * trimmed note.
 */
using System.Linq;
using FenteBex.MAUI.Shared.Components.Kasa;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services.Pos;
using Microsoft.AspNetCore.Components; namespace FenteBex.MAUI.Shared.Pages.Kasa; public partial class KasaModifierDialog
{
 private string? _note;
 private PosProduct? _for;
 [Parameter,EditorRequired] public PosProduct Product { get; set;} = default!;
 [Parameter,EditorRequired] public IReadOnlyList<PosModifierGroup> Groups { get; set;} = Array.Empty<PosModifierGroup>();
 [Parameter] public string? ImageSrc { get; set;}
 [Parameter] public string Color { get; set;} = ""; [Parameter] public decimal? PriceOverride { get; set;}
 [Parameter] public int MaxNameLength { get; set;}=PosNames.MaxNameLength;
 [Parameter] public EventCallback<PosCartLine> OnAdd { get; set;}
 [Parameter] public EventCallback OnCancel { get; set;}
 HashSet<int> _chosen=new();
 int _qty=1;
 List<string> _errors=new();
 string Title=>string.IsNullOrWhiteSpace(Product.DisplayName)?Product.Name:Product.DisplayName!;
 decimal BasePrice => PriceOverride ?? Product.PriceBrutto;
 /// <summary>
 /// Preview is always built with quantity 1, so it shows a single unit whatever _qty holds.
 /// </summary>
 PosCartLine Preview => PosLineBuilder.FromProduct(Product, Groups, _chosen, MaxNameLength, 1m, PriceOverride);
 protected override void OnParametersSet()
 {
  // Comparing by reference keeps the picks across re-renders, and only a new Product instance
  // resets them to defaults. In Toggle, clicking the chosen option of a single-choice group that
  // is required or has Min above zero leaves it selected.
  if(ReferenceEquals(_for,Product))return; _for=Product; _chosen=PosLineBuilder.DefaultSelection(Groups).ToHashSet(); _qty=1; _note=null; _errors=new(); } static string RuleText(PosModifierGroup g) { int min=Math.Max(g.Min,g.Required?1:0); if(g.Max==1)return "(wybierz 1)"; if(g.Max>1&&min>0)return $"(wybierz {min}–{g.Max})"; if(g.Max>1)return $"(do {g.Max})"; return min>0?$"(co najmniej {min})":"";} void Toggle(PosModifierGroup g,PosModifierOption o){_errors=new();var selected=g.Options.Select(x=>x.Id).Where(_chosen.Contains).ToList();if(_chosen.Contains(o.Id)){if(g.Max==1&&(g.Required||g.Min>0))return;_chosen.Remove(o.Id);return;}
 // In a single-choice group, earlier picks are removed so the new one replaces them. With Max 3
 // and three already chosen, a fourth click only shows an error.
 if(g.Max==1){foreach(var id in selected)_chosen.Remove(id);}else if(g.Max>1&&selected.Count>=g.Max){_errors=new(){g.Max==1?g.Name+": wybierz tylko jedno." : $"{g.Name}: wybierz najwyżej {g.Max}."};return;}
 _chosen.Add(o.Id);
} async Task Add(){var check=PosLineBuilder.Check(Groups,_chosen);if(!check.IsValid){_errors=check.Errors.ToList();return;}var line=PosLineBuilder.FromProduct(Product,Groups,_chosen,MaxNameLength,_qty,PriceOverride);line.Note=string.IsNullOrWhiteSpace(_note)?null:_note.Trim();await OnAdd.InvokeAsync(line);} }
