using System.Text;

namespace FenteBex.MAUI.Shared.Services.Scanning;

/// <summary>
/// Składanie odczytu czytnika kodów kreskowych, który pisze klawiszami jak klawiatura.
/// Kolejne znaki w odstępie krótszym niż <see cref="MaxGapMs"/> tworzą jeden ciąg, a znacznik
/// końca musi przyjść przed upływem <see cref="TerminatorGapMs"/> od ostatniego znaku.
/// Znaki poza ASCII drukowanym odrzuca.
/// </summary>
public sealed partial class HidScanBuffer
{
    public const long MaxGapMs = 50;
    public const long TerminatorGapMs = 100;
    public const int MinLength = 4;

    private readonly StringBuilder _buffer = new();
    private long _lastMs;

    /// <summary>Prefiks identyfikatora symbologii AIM (np. "]C1") na początku odczytu.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^\][A-Za-z][0-9A-Za-z]")]
    private static partial System.Text.RegularExpressions.Regex AimPrefix();

    /// <summary>Liczba znaków aktualnego ciągu.</summary>
    public int Length => _buffer.Length;

    /// <summary>
    /// Zwykły znak. Zwraca true, gdy był za blisko poprzedniego i ciąg jest kontynuowany
    /// (poza pierwszym znakiem).
    /// </summary>
    public bool OnChar(char c, long nowMs)
    {
        // The first char, or one after a gap of MaxGapMs or more, starts a new run: chars at 0,
        // 20, 40 ms stay together; one at 95 ms drops the earlier three.
        var continued = _buffer.Length > 0 && nowMs - _lastMs < MaxGapMs;
        if (!continued)
        {
            _buffer.Clear();
        }

        _buffer.Append(c);
        _lastMs = nowMs;
        return continued;
    }

    /// <summary>
    /// Znacznik końca ciągu. Zwraca złożony kod albo null (za mało znaków, brak tempa HID,
    /// po filtrze za krótko). Zawsze czyści bufor.
    /// </summary>
    public string? OnTerminator(long nowMs)
    {
        string? result = null;
        // Both limits must hold: at least MinLength raw chars and the terminator within
        // TerminatorGapMs of the last char, so slow human typing ending in Enter is rejected.
        if (_buffer.Length >= MinLength && nowMs - _lastMs < TerminatorGapMs)
        {
            var code = Clean(_buffer.ToString());
            // Checked again because Clean may strip control chars, spaces or an AIM prefix;
            // "]C1AB" has five raw chars but cleans to "AB".
            if (code.Length >= MinLength)
            {
                result = code;
            }
        }

        _buffer.Clear();
        return result;
    }

    /// <summary>Czy cisza po ostatnim znaku nie skończyła jeszcze ciągu bez znacznika końca.</summary>
    public bool IsPending(long nowMs)
    {
        return _buffer.Length > 0 && nowMs - _lastMs < TerminatorGapMs;
    }

    /// <summary>Porzuca bufor bez wyniku (np. cisza po wiszącym ciągu).</summary>
    public void Reset()
    {
        _buffer.Clear();
    }

    /// <summary>
    /// Zostawia drukowane znaki ASCII, obcina białe znaki z brzegów i zdejmuje prefiks AIM.
    /// </summary>
    public static string Clean(string? raw)
    {
        if (string.IsNullOrEmpty(raw))
        {
            return "";
        }

        var filtered = new StringBuilder(raw.Length);
        foreach (var c in raw)
        {
            // Printable ASCII only, 0x20 through 0x7E; tabs, CR/LF and non-ASCII letters are
            // dropped.
            if (c >= 0x20 && c <= 0x7E)
            {
                filtered.Append(c);
            }
        }

        var s = filtered.ToString().Trim();
        // Only the first match at the very start is removed, after Trim, so a prefix behind
        // leading spaces is still caught.
        return AimPrefix().Replace(s, "", 1);
    }
}
