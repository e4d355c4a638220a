/*
 * Builds preview data and the save plan for POS products and modifier groups read from an XLSX
 * sheet, then writes the modifier groups to the database. Helper classes hold shared state for
 * this: column-index maps, the sheet, and lookups of existing codes, links, categories, deposit
 * prices and group names. They turn it into `ExistingProduct` records, cell values, row messages
 * and modifier option inputs. `EnsureGroupsAsync` inserts or updates the groups it is given,
 * saving once per group. It returns a map from each group name, upper-cased, to its Id.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Import / aktualizacja produktów kasowych z pliku XLSX.</summary>
public sealed partial class PosImportService
{
    // ---------- dopasowanie istniejących (preview) --------------------

    private sealed partial class uc
    {
        /// <summary>
        /// Builds the preview record for a stored product from the lookups held in this class,
        /// falling back to empty lists or null when a lookup has nothing for it.
        /// </summary>
        internal PosImportService.ExistingProduct iya(FenteBex.MAUI.Shared.Data.PosProduct p)
        {
            PosImportService.ExistingProduct result;
            {
                // A product with no entry in `codes` gets an empty list rather than null.
                System.Collections.Generic.List<string> value = codes.GetValueOrDefault(p.Id);
                if (value == null) value = new();
                // Linked group Ids are turned into names through `iyb`, and Ids with no known name
                // are dropped. The delegate is created once and cached in `ixy`.
                System.Collections.Generic.List<string> value0 = (links.GetValueOrDefault(p.Id) ?? new()).Select(ixy ?? (ixy = iyb)).Where(n => n != null).Cast<string>().ToList();
                // The category name is looked up only when `CategoryId` is set, so a product
                // without a category gets null.
                string value1 = p.CategoryId is int key ? categories.GetValueOrDefault(key) : null;
                decimal v;
                // The deposit price is null unless `DepositProductId` is set and found in
                // `depositPrices`.
                decimal? value2 = p.DepositProductId is int depId && depositPrices.TryGetValue(depId, out v) ? v : (decimal?)null;
                result = new PosImportService.ExistingProduct(p, value, value0, value1, value2);
            }
            return result;
        }
        internal string iyb(int id)
        {
            return groupNameById.GetValueOrDefault(id);
        }
        internal string iyc(string[] cells, PosImportService.Col col)
        {
            string result;
            {
                int i;
                // Null when the column was not mapped or the row has fewer cells than the mapped
                // index, e.g. index 7 on a 5-cell row.
                result = map.TryGetValue(col, out i) && i < cells.Length ? cells[i] : null;
            }
            return result;
        }
        internal bool iyd(string n)
        {
            // True for a group name not in `knownGroups`.
            return !knownGroups.Contains(n);
        }
    }

    // ---------- wiersze: plan zapisu ----------------------------------

    private sealed class ud
    {
        public PosImportRow row;
        public PosImportService.Target target;
        public PosImportService.uc iye;
        public ud() { }
        internal void iyf(PosImportService.Col? col, string text)
        {
            // Adds an Error message to the row, naming the sheet header of the column when one is
            // given and no column otherwise.
            row.Messages.Add(new(PosImportSeverity.Error, col is PosImportService.Col c ? PosImportService.Header(iye.map, iye.sheet, c) : null, text));
        }
        internal void iyg(PosImportService.Col? col, string text)
        {
            row.Messages.Add(new(PosImportSeverity.Warning, col is PosImportService.Col c ? PosImportService.Header(iye.map, iye.sheet, c) : null, text));
        }
        internal bool iyh(decimal r)
        {
            return r != target.TaxRate;
        }
        internal bool iyi(decimal r)
        {
            return r != target.TaxRate;
        }
    }

    private sealed class ue
    {
        public Dictionary<Col, int> map;
        public PosImportSheet sheet;
        public ue() { }
        internal void iyj(IEnumerable<IGrouping<string, PosImportService.RowPlan>> groups, PosImportService.Col col, string label)
        {
            // Only keys that occur on more than one row are reported. Every row sharing the key is
            // marked Error, e.g. a key on rows 4 and 9 gives both the text "(wiersze 4, 9)".
            foreach (IGrouping<string, PosImportService.RowPlan> g in groups.Where(g => g.Count() > 1))
            {
                string rows = string.Join(", ", g.Select(r => r.Row.RowNumber));
                foreach (PosImportService.RowPlan p in g)
                {
                    p.Row.Messages.Add(new(PosImportSeverity.Error, PosImportService.Header(map, sheet, col), $"{label} „{g.Key}” jest w pliku więcej niż raz (wiersze {rows})."));
                    p.Row.Status = PosImportRowStatus.Error;
                }
            }
        }
        internal bool iyk(PosImportService.RowPlan p)
        {
            // True only when the plan has a non-empty Sku and the sheet has a Code column.
            return !string.IsNullOrEmpty(p.Target.Sku) && map.ContainsKey(PosImportService.Col.Code);
        }
        internal bool iyl(PosImportService.RowPlan p)
        {
            return map.ContainsKey(PosImportService.Col.Ean);
        }
    }

    // ---------- modyfikatory -------------------------------------------

    private sealed class uj
    {
        public Dictionary<ModCol, int> map;
        public Func<(int, string[]), bool> iyr;
        public Func<(int, string[]), string> iys;
        public Func<(int, string[]), PosModifierOptionInput> iyt;
        public uj() { }
        internal string iyu(string[] cells, PosImportService.ModCol c)
        {
            string result;
            {
                int i;
                result = map.TryGetValue(c, out i) && i < cells.Length ? cells[i] : null;
            }
            return result;
        }
        internal bool iyv((int Row, string[] cells) r)
        {
            // A row counts only when both its group cell and its option cell are present.
            return iyu(r.cells, ModCol.Group) != null && iyu(r.cells, ModCol.Option) != null;
        }
        internal string iyw((int Row, string[] cells) r)
        {
            return iyu(r.cells, ModCol.Group);
        }
        internal PosModifierOptionInput iyx((int Row, string[] cells) r)
        {
            decimal d;
            // An unparsable or missing price becomes 0. A parsed one is rounded to 2 places away
            // from zero, e.g. 1.005 becomes 1.01. A missing or unreadable default flag becomes
            // false.
            return new() { Name = iyu(r.cells, ModCol.Option).Trim(), ShortName = iyu(r.cells, ModCol.ShortName), PriceDelta = PosImportText.TryParseDecimal(iyu(r.cells, ModCol.Price), out d) ? Math.Round(d, 2, MidpointRounding.AwayFromZero) : 0m, IsDefault = PosImportText.ParseBool(iyu(r.cells, ModCol.Default)) ?? false };
        }
    }

    private sealed class ur
    {
        public int oid;
        public ur() { }
        internal bool izh(PosModifierOption o)
        {
            return o.Id == oid;
        }
    }

    // ---------- zapis ----------------------------------------------------

    private async Task<Dictionary<string, int>> EnsureGroupsAsync(List<PosImportService.GroupPlan> plans, ApplicationDbContext db, CancellationToken ct)
    {
        Dictionary<string, int> result;
        {
            // Only plans for new groups or changed existing ones are written. The others keep
            // their stored state and are just listed in the result.
            foreach (PosImportService.GroupPlan p in plans.Where(p => p.ExistingId == null || p.Changed))
            {
                PosModifierGroupInput input = p.Input;
                PosModifierGroup group;
                if (p.ExistingId is int gid)
                {
                    // Options are loaded with the group so that input options carrying an Id can
                    // be matched to stored ones. `FirstAsync` throws if the group no longer
                    // exists.
                    group = await db.PosModifierGroups.Include(g => g.Options).FirstAsync(g => g.Id == gid, ct).ConfigureAwait(false);
                }
                else
                {
                    // A new group is placed after the current highest `SortOrder`, or gets 1 when
                    // the table is empty.
                    db.PosModifierGroups.Add(group = new() { SortOrder = (await db.PosModifierGroups.MaxAsync(g => (int?)g.SortOrder, ct).ConfigureAwait(false) ?? 0) + 1 });
                }

                group.Name = input.Name;
                group.Required = input.Required;
                // A required group is forced to a minimum of at least 1, e.g. Required with Min 0
                // is stored as Min 1.
                group.Min = Math.Max(input.Min, input.Required ? 1 : 0);
                group.Max = input.Max;
                for (int j = 0; j < input.Options.Count; j++)
                {
                    var ui = input.Options[j];
                    // An input option without an Id, or with an Id not found in the group, becomes
                    // a new option. Stored options absent from the input are left as they are.
                    PosModifierOption o = ui.Id is int oid ? group.Options.FirstOrDefault(x => x.Id == oid) : null;
                    if (o == null)
                        group.Options.Add(o = new());
                    o.Name = ui.Name;
                    o.ShortName = PosModifierService.ShortNameFor(ui);
                    o.PriceDelta = ui.PriceDelta;
                    o.IsDefault = ui.IsDefault;
                    // Options are ordered 1-based by their position in the input list.
                    o.SortOrder = j + 1;
                }

                // Saving per group gives each new group its Id before the next group is processed.
                await db.SaveChangesAsync(ct).ConfigureAwait(false);
            }

            // Names are keyed upper-case invariant, so lookups ignore case. When two groups share
            // a name, the first one returned wins.
            result = (await db.PosModifierGroups.AsNoTracking().Select(g => new { g.Id, g.Name }).ToListAsync(ct).ConfigureAwait(false)).GroupBy(g => g.Name.ToUpperInvariant()).ToDictionary(g => g.Key, g => g.First().Id);
        }

        return result;
    }
}
