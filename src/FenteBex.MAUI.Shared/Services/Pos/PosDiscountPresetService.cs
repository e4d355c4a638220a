/*
 * Stores the ready-made discounts in the database and turns them into discount values for a
 * receipt or a single line. Each database method opens its own short-lived context from the
 * factory, so nothing tracked is shared between calls. SaveAsync checks all input before it opens
 * a context, and new presets go to the end of the order. The static helpers never touch the
 * database: ToDiscount builds a PosDiscount from a preset, then ApplyToCart or ApplyToLine copies
 * it onto the cart fields or onto one line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenteBex.MAUI.Shared.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>§14.2.5 hover-opcja 4 — gotowe rabaty odhaczane z panelu, ustawiane przyciskiem w stopce panelu bocznego (dotyczy paragonu) albo wewnątrz pozycji z listy (dotyczy tej pozycji). Każdy aktywuje się z <see cref="PosCartLine.Discount"/>/<see cref="PosCart.DiscountMode"/> jak eksperckie pole: procent zostaje procentem, kwota zostaje kwotą.</summary>
public sealed class PosDiscountPresetInput
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    public decimal? Percent { get; set; }
    public decimal? Amount { get; set; }
    public PosDiscountScope Scope { get; set; } = PosDiscountScope.Both;
    public bool RequiresReason { get; set; }
    /// <summary>Wymagaj zgody przełożonego przy odhaczaniu tego rabatu (§14.2.7).</summary>
    public bool RequiresManager { get; set; }
}

/// <summary>
/// Input for SaveAsync: a null Id adds a new preset, a set Id edits an existing one.
/// </summary>
[MidaDex.LogSource("Kasa")]
public sealed class PosDiscountPresetService
{
    private readonly IDbContextFactory<ApplicationDbContext> _db;
    private readonly ILogger<PosDiscountPresetService> _log;

    public PosDiscountPresetService(IDbContextFactory<ApplicationDbContext> dbFactory, ILogger<PosDiscountPresetService> log)
    {
        _db = dbFactory;
        _log = log;
    }

    public async Task<List<PosDiscountPreset>> ListAsync(PosDiscountScope? scope, CancellationToken ct)
    {
        await using var ctx = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var all = await ctx.PosDiscountPresets.AsNoTracking().ToListAsync(ct).ConfigureAwait(false);
        // The scope filter runs in memory after all rows are loaded. A null scope keeps every
        // preset; otherwise a preset is kept when its Scope shares at least one flag bit with the
        // requested scope.
        return all.Where(p => scope is null || (p.Scope & scope) != 0)
                  .OrderBy(p => p.SortOrder).ThenBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
                  .ToList();
    }

    public async Task<PosResult<PosDiscountPreset>> SaveAsync(PosDiscountPresetInput input, CancellationToken ct)
    {
        var name = (input.Name ?? "").Trim();
        if (name.Length == 0) return PosResult<PosDiscountPreset>.Fail("Podaj nazwę rabatu (np. „Pracownik −30%”).");
        if (name.Length > 40) return PosResult<PosDiscountPreset>.Fail("Nazwa rabatu może mieć najwyżej 40 znaków.");

        // Exactly one of Percent or Amount must be set, so both null and both set are rejected
        // with the same message.
        if ((input.Percent is null) == (input.Amount is null))
            return PosResult<PosDiscountPreset>.Fail("Podaj procent albo kwotę rabatu.");
        // Percent must be 0.01 to 100 with at most two decimals: 12.5 passes, but 12.345 fails
        // because rounding gives 12.35, which differs from the input.
        if (input.Percent is { } pc && (pc < 0.01m || pc > 100 || decimal.Round(pc, 2) != pc))
            return PosResult<PosDiscountPreset>.Fail("Procent rabatu podaj od 0,01 do 100.");
        // The same two-decimal rule applies to amounts, limited to 0.01 through 99,999.99.
        if (input.Amount is { } am && (am < 0.01m || am > 99_999.99m || decimal.Round(am, 2) != am))
            return PosResult<PosDiscountPreset>.Fail("Kwotę rabatu podaj w złotych (np. 5,00).");
        // Only the three named scope values are accepted, so 0 or any other flag combination
        // fails.
        if (input.Scope is not (PosDiscountScope.Receipt or PosDiscountScope.Line or PosDiscountScope.Both))
            return PosResult<PosDiscountPreset>.Fail("Wybierz, czego dotyczy rabat.");

        await using var ctx = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);

        PosDiscountPreset preset;
        // Editing an Id that no longer exists throws instead of returning a failed result.
        if (input.Id is { } id)
        {
            preset = await ctx.PosDiscountPresets.FirstOrDefaultAsync(p => p.Id == id, ct).ConfigureAwait(false)
                     ?? throw new InvalidOperationException("Rabat nie istnieje.");
        }
        else
        {
            // The nullable cast makes MaxAsync return null on an empty table, so the first preset
            // gets SortOrder 1.
            preset = new PosDiscountPreset
            {
                SortOrder = (await ctx.PosDiscountPresets.MaxAsync(p => (int?)p.SortOrder, ct).ConfigureAwait(false) ?? 0) + 1
            };
            ctx.PosDiscountPresets.Add(preset);
        }
        preset.Name = name;
        // Both fields are always written, so switching a preset from percent to amount leaves the
        // old percent null.
        preset.Percent = input.Percent;
        preset.Amount = input.Amount;
        preset.Scope = input.Scope;
        preset.RequiresReason = input.RequiresReason;
        // Procent ≥ 100 = pełne darmo — zawsze wymaga zgody przełożonego, niezależnie od odhaczenia (§14.2.6/§14.2.7).
        preset.RequiresManager = input.RequiresManager || input.Percent >= 100;
        await ctx.SaveChangesAsync(ct).ConfigureAwait(false);
        _log.LogInformation("Kasa|Zapisano gotowy rabat {Name} ({Percent}% / {Amount} zł)", preset.Name, preset.Percent, preset.Amount);
        return PosResult<PosDiscountPreset>.Success(preset);
    }

    public async Task DeleteAsync(int id, CancellationToken ct)
    {
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        // Deletes in a single database statement without loading the row; an unknown id deletes
        // nothing and raises no error.
        await db.PosDiscountPresets.Where(p => p.Id == id).ExecuteDeleteAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Kolejność rabatów w panelu — ustawia SortOrder wg podanej kolejności identyfikatorów.</summary>
    public async Task ReorderAsync(IReadOnlyList<int> orderedIds, CancellationToken ct)
    {
        await using var db = await _db.CreateDbContextAsync(ct).ConfigureAwait(false);
        var all = await db.PosDiscountPresets.Where(p => orderedIds.Contains(p.Id)).ToListAsync(ct).ConfigureAwait(false);
        // The position in the list sets the order: ids [7, 3] give SortOrder 1 and 2. Ids that
        // aren't found are skipped but still use up their position, and presets left out of the
        // list keep their old SortOrder.
        for (var i = 0; i < orderedIds.Count; i++)
        {
            var p = all.FirstOrDefault(x => x.Id == orderedIds[i]);
            if (p != null) p.SortOrder = i + 1;
        }
        await db.SaveChangesAsync(ct).ConfigureAwait(false);
    }

    /// <summary>§14.2.5 hover-opcja 4 — zamienia gotowy rabat na wartość <see cref="PosDiscount"/> bez jego zmiany.</summary>
    public static PosDiscount ToDiscount(PosDiscountPreset preset, string reason, PosApproval approval) => new()
    {
        Mode = preset.Percent is { } p ? PosDiscountMode.Percent : PosDiscountMode.Amount,
        Value = preset.Percent ?? preset.Amount ?? 0,
        Reason = string.IsNullOrWhiteSpace(reason) ? null : reason.Trim(),
        PresetId = preset.Id,
        ApprovedByUserId = approval?.Manager.Id,
        ApprovedByName = approval?.Manager.Name
    };

    /// <summary>Przepisuje eksperckie pole ręcznego rabatu paragonu na <c>PosCart.DiscountMode/DiscountInput/DiscountReason/DiscountPresetId/DiscountApprovedBy*</c>. Rabat o wartości 0 zeruje pole tak, jak ręczne czyszczenie eksperckiego pola.</summary>
    public static void ApplyToCart(PosCart cart, PosDiscount discount)
    {
        // A value of zero or less resets the mode to its default and the input to null. Reason,
        // preset id and approver are still copied from the discount as they are.
        cart.DiscountMode = discount.Value > 0 ? discount.Mode : default;
        cart.DiscountInput = discount.Value > 0 ? discount.Value : null;
        cart.DiscountReason = discount.Reason;
        cart.DiscountPresetId = discount.PresetId;
        cart.DiscountApprovedByUserId = discount.ApprovedByUserId;
        cart.DiscountApprovedByName = discount.ApprovedByName;
    }

    /// <summary>Zeruje ręczny rabat paragonu — analogicznie do zerowania eksperckiego pola w drawerze paragonu.</summary>
    public static void ClearCart(PosCart cart) => ApplyToCart(cart, new PosDiscount { Value = 0 });

    /// <summary>Przepisuje eksperckie pole ręcznego rabatu pozycji na <c>PosCartLine.Discount</c> — <c>null</c> zeruje.</summary>
    public static void ApplyToLine(PosCartLine line, PosDiscount discount) => line.Discount = discount is not null && discount.Value > 0 ? discount.Clone() : null;

    /// <summary>
    /// Ready-made reason texts for a discount.
    /// </summary>
    public static readonly IReadOnlyList<string> QuickReasons = ["Stały klient", "Reklamacja", "Pracownik", "Promocja"];
}
