namespace FenteBex.MAUI.Shared.Pages.Kasa;

/// <summary>Okno otwarte nad ekranem sprzedaży (jedno naraz).</summary>
public enum KasaDialog
{
    None,
    PaymentConfirmation,
    Price,
    Menu,
    Kid,
    Buyer,
    Recent,
    Parked,
    Park,
    More,
    Cashier,
    Cash,
    Variants,
    Modifiers,
    ManagerPin,
    Discount,
    CreateManager,
}

/// <summary>Pozycje menu ☰.</summary>
public enum KasaMenuAction { Training, SwitchCashier, Recent, Parked, Manager, Logout, FullProgram }

/// <summary>Pozycje okna „Więcej”.</summary>
public enum KasaMoreAction { Paper, Kid, EReceipt, Discount, Buyer, Park, Clear }

/// <summary>Po co pytamy o PIN kierownika.</summary>
public enum KasaPinPurpose { Manager, Training, PriceAtSale, FullProgram }
