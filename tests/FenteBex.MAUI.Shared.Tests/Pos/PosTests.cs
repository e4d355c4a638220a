using System.Text;
using FenteBex.MAUI.Shared.Data;
using FenteBex.MAUI.Shared.Services;
using FenteBex.MAUI.Shared.Services.Pos;
using FenteBex.MAUI.Shared.Services.Pos.Oms;
using FenteBex.Printers;
using FenteBex.Printers.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace FenteBex.MAUI.Shared.Tests.Pos;

public sealed class PosLoginTests : IDisposable
{
    private readonly PosTestHost _host = new();
    public void Dispose() => _host.Dispose();

    private static async Task<PosUserInfo> CreateManagerAsync(PosUserService users)
    {
        // Pierwsze konto zakłada się bez kierownika i musi nim być.
        Assert.Equal("Najpierw utwórz konto kierownika.",
            (await users.SaveAsync(new PosUserInput { Name = "Ola", Role = PosRole.Cashier, Pin = "4321" }, null, default)).Error);
        var manager = await users.SaveAsync(new PosUserInput { Name = "Szef", Role = PosRole.Manager, Pin = "5555" }, null, default);
        return PosUserInfo.From(manager.Value!);
    }

    [Fact]
    public async Task Cashier_logs_in_by_pin_and_is_locked_after_five_wrong_pins()
    {
        var users = _host.Get<PosUserService>();
        var manager = await CreateManagerAsync(users);
        var saved = await users.SaveAsync(new PosUserInput { Name = "Ania", Role = PosRole.Cashier, Pin = "1234" }, manager, default);
        var id = saved.Value!.Id;

        var ok = await users.LoginAsync(id, "1234", default);
        Assert.Equal(PosLoginStatus.Ok, ok.Status);
        Assert.Equal("Ania", ok.User.Name);
        Assert.Equal(PosLoginStatus.Ok, (await users.LoginByPinAsync("1234", default)).Status);

        for (var i = 1; i <= 4; i++)
            Assert.Equal(PosLoginStatus.WrongPin, (await users.LoginAsync(id, "9999", default)).Status);
        var fifth = await users.LoginAsync(id, "9999", default);
        Assert.Equal(PosLoginStatus.Locked, fifth.Status);
        Assert.Equal(_host.Clock.Now.UtcDateTime.AddMinutes(1), fifth.LockedUntil);
        // Dobry PIN w czasie blokady też nie wpuszcza.
        Assert.Equal(PosLoginStatus.Locked, (await users.LoginAsync(id, "1234", default)).Status);

        _host.Clock.Now = _host.Clock.Now.AddMinutes(2);
        Assert.Equal(PosLoginStatus.Ok, (await users.LoginAsync(id, "1234", default)).Status);
    }

    [Fact]
    public async Task Pin_must_be_four_to_six_digits_and_inactive_account_is_refused()
    {
        var users = _host.Get<PosUserService>();
        var manager = await CreateManagerAsync(users);
        Assert.False((await users.SaveAsync(new PosUserInput { Name = "Bartek", Pin = "12a4" }, manager, default)).Ok);
        Assert.False((await users.SaveAsync(new PosUserInput { Name = "Bartek", Pin = "5555" }, manager, default)).Ok);
        var saved = await users.SaveAsync(new PosUserInput { Name = "Bartek", Pin = "123456", IsActive = false }, manager, default);
        Assert.Equal(PosLoginStatus.Disabled, (await users.LoginAsync(saved.Value!.Id, "123456", default)).Status);
        // PIN wyłączonego konta też jest zajęty — po ponownym włączeniu dwie osoby miałyby ten sam PIN.
        Assert.False((await users.SaveAsync(new PosUserInput { Name = "Celina", Pin = "123456" }, manager, default)).Ok);
    }
}

public sealed class PosCartTests : IDisposable
{
    private readonly PosTestHost _host = new();
    public void Dispose() => _host.Dispose();

    private static readonly PosProduct Latte = new() { Id = 1, Name = "Latte", TaxRate = 23, PriceBrutto = 12.50m };
    private static readonly PosProduct Bun = new() { Id = 2, Name = "Bulka", TaxRate = 5, PriceBrutto = 2.40m };
    private static readonly PosModifierGroup Milk = new()
    {
        Id = 7, Name = "Mleko", Options = [new PosModifierOption { Id = 70, GroupId = 7, Name = "Owsiane", ShortName = "owsiane", PriceDelta = 2.00m }]
    };

    private static PosCart Cart()
    {
        var cart = new PosCart();
        var latte = PosLineBuilder.FromProduct(Latte, [Milk], [70], 40, 2m);
        PosDiscountPresetService.ApplyToLine(latte, new PosDiscount { Mode = PosDiscountMode.Percent, Value = 10 });
        cart.Lines.Add(latte);
        cart.Lines.Add(PosLineBuilder.FromProduct(Bun, [], [], 40, 3m));
        return cart;
    }

    [Fact]
    public void Cart_with_modifier_and_line_discount_is_totalled_and_cash_gives_change()
    {
        var cart = Cart();
        Assert.Equal("Latte owsiane", cart.Lines[0].Name);
        Assert.Equal(14.50m, cart.Lines[0].UnitPrice);

        cart.Payment = PosPayment.Cash;
        cart.CashReceived = 50m;
        var totals = PosCartCalculator.Compute(cart);
        // 2 × 14,50 = 29,00 − 10% (2,90) + 3 × 2,40 = 7,20 → 33,30; reszta z 50 zł.
        Assert.Equal(36.20m, totals.GoodsTotal);
        Assert.Equal(2.90m, totals.Discount);
        Assert.Equal(33.30m, totals.ToPay);
        Assert.Equal(16.70m, totals.Change);
        Assert.Equal(16.70m, PosCash.Change(totals.ToPay, 50m));
        Assert.True(PosCartCalculator.Validate(cart, 40, false).IsValid);

        // Rabat paragonu liczy się od wartości po rabatach pozycji: 10% z 33,30.
        cart.DiscountMode = PosDiscountMode.Percent;
        cart.DiscountInput = 10;
        Assert.Equal(29.97m, PosCartCalculator.Compute(cart).ToPay);
    }

    [Fact]
    public void Short_cash_gives_no_change_and_fails_validation()
    {
        var cart = Cart();
        cart.Payment = PosPayment.Cash;
        cart.CashReceived = 20m;
        Assert.Null(PosCartCalculator.Compute(cart).Change);
        Assert.False(PosCartCalculator.Validate(cart, 40, false).IsValid);
    }

    [Fact]
    public async Task Parked_cart_is_restored_with_its_lines_and_discount_once()
    {
        var parked = _host.Get<PosParkedCartService>();
        var who = new PosUserInfo(1, "Ania", PosRole.Cashier);
        var result = await parked.ParkAsync(Cart(), "Stolik 3", who, default);
        Assert.True(result.Ok);
        Assert.Equal(1, await parked.CountAsync(default));

        var id = (await parked.ListAsync(default)).Single().Id;
        var cart = await parked.RestoreAsync(id, who, default);
        Assert.Equal(2, cart.Lines.Count);
        Assert.Equal(10m, cart.Lines[0].Discount!.Value);
        Assert.Equal(33.30m, PosCartCalculator.Compute(cart).ToPay);
        Assert.Null(await parked.RestoreAsync(id, who, default));
        Assert.False((await parked.ParkAsync(new PosCart(), "", who, default)).Ok);
    }

    [Fact]
    public void Cashier_needs_manager_above_discount_threshold_and_for_gratis()
    {
        var cashier = new PosUserInfo(1, "Ania", PosRole.Cashier);
        var settings = new PosSettings { DiscountWithoutManagerPercent = 10m };
        Assert.Equal(PosPermission.DiscountWithinThreshold,
            PosPermissions.DiscountPermission(PosDiscountMode.Percent, 10m, 50m, false, false, settings));
        var above = PosPermissions.DiscountPermission(PosDiscountMode.Percent, 15m, 50m, false, false, settings);
        Assert.Equal(PosAccess.NeedsManager, PosPermissions.Check(cashier, above, settings));
        Assert.Equal(PosPermission.DiscountGratis, PosPermissions.DiscountPermission(PosDiscountMode.Percent, 100m, 50m, true, false, settings));
        Assert.Equal(PosAccess.Denied, PosPermissions.Check(cashier, PosPermission.ViewAllReceipts, settings));
        Assert.Equal(PosAccess.Allowed, PosPermissions.Check(new PosUserInfo(2, "Szef", PosRole.Manager), PosPermission.DiscountGratis, settings));
    }
}

public sealed class PosImportTests : IDisposable
{
    private readonly PosTestHost _host = new();
    public void Dispose() => _host.Dispose();

    private Task<PosImportPreview> Preview(string csv) =>
        _host.Get<PosImportService>().PreviewAsync(new MemoryStream(Encoding.UTF8.GetBytes(csv)), "towary.csv", 40, default);

    [Fact]
    public async Task Csv_import_is_previewed_committed_and_undone()
    {
        var import = _host.Get<PosImportService>();
        var manager = new PosUserInfo(1, "Szef", PosRole.Manager);
        using var preview = await Preview("Nazwa;Cena brutto;VAT;Kod;Kategoria\nKawa;12,50;23;K1;Napoje\nHerbata;8,00;8;H1;Napoje\n");
        Assert.Empty(preview.FileErrors);
        Assert.Equal(2, preview.Summary.New);

        var commit = await import.CommitAsync(preview, 40, manager, default);
        Assert.Equal(2, commit.Created);
        using (var db = _host.Db())
        {
            var kawa = await db.PosProducts.SingleAsync(p => p.Sku == "K1");
            Assert.Equal(12.50m, kawa.PriceBrutto);
            Assert.Equal(PosProductOrigin.File, kawa.Origin);
            Assert.Equal(1, await db.PosCategories.CountAsync());
        }

        // Ten sam kod z inną ceną to zmiana, a nie nowy towar.
        using var again = await Preview("Nazwa;Cena brutto;VAT;Kod\nKawa;13,00;23;K1\n");
        Assert.Equal(PosImportRowStatus.Changed, again.Rows.Single().Status);

        Assert.Null(await import.UndoLastImportAsync(manager, default));
        using (var db = _host.Db())
            Assert.Equal(0, await db.PosProducts.CountAsync());
        Assert.NotNull(await import.UndoLastImportAsync(manager, default));
    }

    [Fact]
    public async Task Rows_with_errors_and_duplicates_are_not_imported()
    {
        using var preview = await Preview("Nazwa;Cena brutto;VAT;Kod\nKawa;abc;23;K1\nSok;5;7;S1\nWoda;3;23;W1\nWoda 2;3;23;W1\n");
        Assert.Equal(PosImportRowStatus.Error, preview.Rows[0].Status);
        Assert.Equal(PosImportRowStatus.Error, preview.Rows[1].Status);
        Assert.All(preview.Rows.Skip(2), r => Assert.Equal(PosImportRowStatus.Error, r.Status));
        Assert.False(preview.CanCommit);
        Assert.Contains("Brak kolumny", (await Preview("Cena;VAT\n1;23\n")).FileErrors.Single());
    }

    [Fact]
    public async Task Order_beyond_int_range_is_skipped_with_a_warning()
    {
        using var preview = await Preview("Nazwa;Cena brutto;VAT;Kod;Kolejność\nKawa;12,50;23;K1;3000000000\n");
        var row = preview.Rows.Single();
        Assert.Equal(PosImportRowStatus.New, row.Status);
        Assert.True(row.HasWarnings);
    }
}

public sealed class PosOmsOrderTests : IDisposable
{
    private sealed class RecordingGateway : IPosOmsGateway
    {
        public List<PosOmsOrderDraft> Drafts { get; } = [];
        public PosOmsKind Kind => PosOmsKind.BaseLinker;
        public int RequestCount => Drafts.Count;
        public Task<string> CreateOrderAsync(PosOmsOrderDraft draft, CancellationToken ct) { Drafts.Add(draft); return Task.FromResult("5001"); }
        public Task<string?> FindOrderByMarkerAsync(string p, int f, string? s, DateTime from, CancellationToken ct) => Task.FromResult<string?>(null);
        public List<PosOmsCatalogItem> Catalog { get; } = [];
        public Task<PosOmsCatalog> GetCatalogAsync(PosOmsCatalogRequest request, CancellationToken ct) => Task.FromResult(new PosOmsCatalog([.. Catalog], true, 1));
        public Task<IReadOnlyList<PosOmsCatalogItem>?> GetChangedItemsAsync(PosOmsCatalogRequest r, DateTime since, CancellationToken ct) => Task.FromResult<IReadOnlyList<PosOmsCatalogItem>?>(null);
        public Task<IReadOnlyList<PosOmsOption>> GetInventoriesAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PosOmsOption>> GetWarehousesAsync(string? id, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PosOmsOption>> GetPriceGroupsAsync(string? id, CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PosOmsOption>> GetStatusesAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PosOmsOption>> GetPaymentMethodsAsync(CancellationToken ct) => throw new NotSupportedException();
        public Task<IReadOnlyList<PosOmsOption>> GetDeliveryMethodsAsync(CancellationToken ct) => throw new NotSupportedException();
    }

    private sealed class Factory(IPosOmsGateway gateway) : IPosOmsGatewayFactory
    {
        public IPosOmsGateway? Create(FiscalUserSettings settings) => gateway;
    }

    private sealed class NoPdf : IEReceiptPdfSource
    {
        public (string PdfBase64, string JwsPdfBase64) BuildPdfs(string receiptJson) => throw new NotSupportedException();
    }

    private readonly RecordingGateway _gateway = new();
    private readonly PosTestHost _host;

    public PosOmsOrderTests() => _host = new PosTestHost(s =>
    {
        s.AddSingleton<IPosOmsGatewayFactory>(new Factory(_gateway));
        s.AddSingleton<IEReceiptPdfSource>(new NoPdf());
        s.AddSingleton<PosCatalogSyncService>();
    });

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task Fiscalized_till_receipt_is_sent_once_as_an_order_draft()
    {
        var now = _host.Clock.Now.UtcDateTime;
        Assert.Null(await _host.Get<PosSettingsService>().SaveAsync(new PosSettings
        {
            OmsOrdersEnabled = true, OmsOrderStatusId = "12", OmsOrderMarkerField = "34", OmsOrdersFromUtc = now.AddHours(-1)
        }, default));
        using (var db = _host.Db())
        {
            db.Receipts.Add(new Receipt
            {
                ReceiptId = "KASA0001", OrderNumber = "K000001", Source = "KASA", FiscalId = "F/1",
                DateAdd = now, FiscalizationDate = now,
                Products = [new ReceiptProduct { Name = "Kawa", PriceBrutto = 12.50m, TaxRate = 23, Quantity = 2, Sku = "K1" }]
            });
            await db.SaveChangesAsync();
        }

        var service = _host.Get<PosOmsOrderService>();
        Assert.Equal(1, await service.RunOnceAsync(default));
        var draft = Assert.Single(_gateway.Drafts);
        Assert.Equal("F/1", draft.FiscalId);
        Assert.Equal("12", draft.StatusId);
        Assert.Equal(34, draft.MarkerFieldId);
        Assert.Equal("Kawa", draft.Lines.Single().Name);

        Assert.Equal(0, await service.RunOnceAsync(default));
        Assert.Single(_gateway.Drafts);
        using (var db = _host.Db())
        {
            var row = await db.PosOmsOrders.SingleAsync();
            Assert.Equal(PosOmsOrderState.Created, row.State);
            Assert.Equal("5001", row.OmsOrderId);
        }
    }

    [Fact]
    public async Task Shop_catalog_is_mirrored_and_items_gone_from_the_shop_are_archived()
    {
        Assert.Null(await _host.Get<PosSettingsService>().SaveAsync(new PosSettings
        {
            CatalogSource = PosCatalogSource.BaseLinker, BaseLinkerInventoryId = "inv-1"
        }, default));
        _gateway.Catalog.Add(new PosOmsCatalogItem { ExternalId = "10", Name = "Kubek", Price = 24.99m, TaxRate = 23, Sku = "KUB", Category = "Naczynia" });
        _gateway.Catalog.Add(new PosOmsCatalogItem { ExternalId = "11", Name = "Herbata", Price = 8m, TaxRate = 8, Ean = "5901234123457" });
        var sync = _host.Get<PosCatalogSyncService>();

        var first = await sync.RefreshAsync(default);
        Assert.Null(first.Error);
        using (var db = _host.Db())
        {
            var kubek = await db.PosProducts.SingleAsync(p => p.ExternalId == "10");
            Assert.Equal((PosProductOrigin.BaseLinker, 24.99m, false), (kubek.Origin, kubek.PriceBrutto, kubek.IsArchived));
            Assert.Equal(2, await db.PosProducts.CountAsync());
        }

        _gateway.Catalog.RemoveAt(1);
        await sync.RefreshAsync(default);
        using (var db = _host.Db())
            Assert.True((await db.PosProducts.SingleAsync(p => p.ExternalId == "11")).IsArchived);
    }
}
