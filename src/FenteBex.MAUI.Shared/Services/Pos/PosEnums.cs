namespace FenteBex.MAUI.Shared.Services.Pos;

/// <summary>Czynności kasjera, o które pyta <see cref="PosPermissions.Check"/>.</summary>
public enum PosPermission
{
    Sell,
    ParkCart,
    DiscountWithinThreshold,
    RemoveLine,
    Reprint,
    SetPriceAtSale,
    DiscountAboveThreshold,
    DiscountCustomAmount,
    DiscountGratis,
    ChangePrice,
    CancelReceipt,
    DailyReport,
    ViewAllReceipts,
    ShiftReportAll,
    Settings,
}

/// <summary>Decyzja uprawnień: wolno, wolno z PIN-em kierownika, nie wolno.</summary>
public enum PosAccess { Allowed, NeedsManager, Denied }

/// <summary>Forma płatności za paragon z kasy.</summary>
public enum PosPayment { Cash, Card, Blik, Transfer }

/// <summary>Etap koszyka: sprzedaż, wydruk, wynik.</summary>
public enum PosCartStage { Editing, Issuing, Done, TrainingDone, Unknown }

/// <summary>Sprzedaż naprawdę albo tryb szkoleniowy (bez drukarki).</summary>
public enum PosSaleMode { Normal, Training }

/// <summary>Gotówka: odliczona (drukuj od razu) albo pytaj o kwotę i licz resztę.</summary>
public enum PosCashMode { Exact, AskAmount }

/// <summary>Rodzaj rabatu: brak, procent, kwota.</summary>
public enum PosDiscountMode { None, Percent, Amount }

/// <summary>Gdzie rabat z listy można dać: na pozycję, na cały paragon, albo tu i tu.</summary>
[Flags]
public enum PosDiscountScope { None = 0, Line = 1, Receipt = 2, Both = Line | Receipt }

/// <summary>Wynik logowania PIN-em.</summary>
public enum PosLoginStatus { Ok, WrongPin, Locked, NoUsers, Disabled }

/// <summary>Waga uwagi przy imporcie.</summary>
public enum PosImportSeverity { Warning, Error }

/// <summary>Wiersz importu zakłada nowy towar albo zmienia istniejący.</summary>
public enum PosImportMode { Create, Update }

/// <summary>Co import zrobi z wierszem.</summary>
public enum PosImportRowStatus { New, Changed, Unchanged, Error }

/// <summary>Stan płatności w terminalu.</summary>
public enum PaymentTerminalStatus { Pending, Approved, Declined, Unknown }

/// <summary>Skąd kasa bierze katalog towarów.</summary>
public enum PosCatalogSource { None, BaseLinker, Sellasist }
