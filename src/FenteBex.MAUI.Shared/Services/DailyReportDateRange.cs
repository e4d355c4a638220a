namespace FenteBex.MAUI.Shared.Services;

/// <summary>
/// Zakres dat raportu dobowego — dzienny (jeden dzień) lub miesięczny (cały miesiąc).
/// </summary>
public readonly record struct DailyReportDateRange
{
    /// <summary>Komunikat zwracany przy nieprawidłowym zakresie.</summary>
    public const string ValidationMessage = "Data „Od” nie może być późniejsza niż data „Do”.";

    /// <summary>
    /// Validity is not enforced here, so From may be later than To; callers check IsValid or call
    /// Validate before querying.
    /// </summary>
    public DailyReportDateRange(DateOnly From, DateOnly To)
    {
        this.From = From;
        this.To = To;
    }

    public DateOnly From { get; init; }
    public DateOnly To { get; init; }

    public bool IsValid => From <= To;

    /// <summary>
    /// Bieżący miesiąc kalendarzowy od pierwszego dnia do dzisiaj. Czas bierze
    /// z <c>TimeProvider</c>.
    /// </summary>
    public static DailyReportDateRange CurrentMonth(TimeProvider time)
    {
        // GetLocalNow keeps the local wall-clock date, so the month boundary follows local
        // midnight rather than UTC.
        var today = DateOnly.FromDateTime(time.GetLocalNow().DateTime);
        // On the first of a month this gives a single-day range, for example 2025-03-01 to
        // 2025-03-01.
        return new DailyReportDateRange(new DateOnly(today.Year, today.Month, 1), today);
    }

    /// <summary>
    /// Rzuca <see cref="ArgumentException"/>, gdy data „Od” jest późniejsza niż data „Do”.
    /// </summary>
    public void Validate()
    {
        if (!IsValid)
        {
            throw new ArgumentException(ValidationMessage);
        }
    }

    public void Deconstruct(out DateOnly From, out DateOnly To)
    {
        From = this.From;
        To = this.To;
    }
}
