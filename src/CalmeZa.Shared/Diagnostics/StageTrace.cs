/*
 * Times the stages of issuing a document and writes text lines through a delegate supplied by the
 * caller, only while RuntimeTrace.DocumentTiming is on. Callers can use `using` stages, Start/End
 * pairs, single events or Measure wrappers, and all of them format their output in Write. The
 * label comes from the scope argument or from an ambient AsyncLocal scope. StageScope sets that
 * scope for its lifetime, so calls nested inside a stage inherit the label without passing it.
 * Passing a Total stopwatch appends the time elapsed since the whole process started.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace CalmeZa.Shared.Diagnostics
{
    /// <summary>
    /// Pomiar czasu etapów wystawiania dokumentu.
    ///
    /// Pomiary bez zakresu (scope) poniżej progu nie są zapisywane wcale.
    /// </summary>
    public static class StageTrace
    {
        /// <summary>
        /// Pomiary bez zakresu schodzą do loga dopiero od tego czasu.
        /// </summary>
        private const long ProgBezKontekstuMs = 250L;

        /// <summary>
        /// Read on every call, so switching timing on or off affects only later calls. A Stage or
        /// Start that is already running still logs its end, because Dispose and End do not check
        /// this flag.
        /// </summary>
        public static bool Enabled => RuntimeTrace.DocumentTiming;

        public static object? CurrentScope => _ambientScope.Value;

        /// <summary>
        /// A value set in an async method flows down to the code it awaits, but changes made inside
        /// that code do not flow back to the caller.
        /// </summary>
        private static readonly AsyncLocal<object?> _ambientScope = new();

        /// <summary>
        /// Stoper całego wystawiania. Null, gdy pomiar wyłączony.
        /// </summary>
        public static Stopwatch? Total() => Enabled ? Stopwatch.StartNew() : null;

        /// <summary>
        /// Etap mierzony blokiem `using`. Null, gdy pomiar wyłączony.
        /// </summary>
        public static IDisposable? Stage(string name, Action<string> write,
            object? scope = null, Stopwatch? total = null)
            => Enabled ? new StageScope(name, write, scope, total) : null;

        /// <summary>
        /// Wariant imperatywny dla przepływów z rozgałęzieniem wyjścia.
        /// </summary>
        public static Stopwatch? Start(string name, Action<string> write, object? scope = null)
        {
            // When timing is off this returns null, and End then returns at once, so a Start/End
            // pair costs almost nothing.
            if (!Enabled) return null;

            Write(write, scope ?? _ambientScope.Value, name + " — start");
            return Stopwatch.StartNew();
        }

        public static void End(Stopwatch? started, string name, Action<string> write,
            object? scope = null, Stopwatch? total = null)
        {
            if (started == null) return;

            started.Stop();
            Write(write, scope ?? _ambientScope.Value,
                $"{name} — koniec: {started.ElapsedMilliseconds} ms{Since(total)}");
        }

        /// <summary>
        /// Zdarzenie bez czasu trwania.
        /// </summary>
        public static void Line(string message, Action<string> write, object? scope = null)
        {
            if (!Enabled) return;

            Write(write, scope ?? _ambientScope.Value, message);
        }

        /// <summary>
        /// Mierzy pojedynczą operację i zapisuje wynik natychmiast.
        /// </summary>
        public static async Task<T> Measure<T>(string name, Func<Task<T>> action,
            Action<string> write, object? scope = null)
        {
            // When timing is off, the action runs without a stopwatch and without logging.
            if (!Enabled) return await action();

            var sw = Stopwatch.StartNew();
            // The finally block logs the duration even when the action throws; the exception still
            // reaches the caller.
            try
            {
                return await action();
            }
            finally
            {
                sw.Stop();
                ZapiszPomiar(name, sw, write, scope);
            }
        }

        public static async Task Measure(string name, Func<Task> action,
            Action<string> write, object? scope = null)
        {
            if (!Enabled)
            {
                await action();
                return;
            }

            var sw = Stopwatch.StartNew();
            try
            {
                await action();
            }
            finally
            {
                sw.Stop();
                ZapiszPomiar(name, sw, write, scope);
            }
        }

        private static void ZapiszPomiar(string name, Stopwatch sw, Action<string> write,
            object? scope)
        {
            var zakres = scope ?? _ambientScope.Value;
            // Without any scope, short results are dropped: 120 ms is skipped, while 300 ms is
            // logged as "[czas] name: 300 ms". With a scope, every result is logged.
            if (zakres == null && sw.ElapsedMilliseconds < ProgBezKontekstuMs) return;

            Write(write, zakres, $"{name}: {sw.ElapsedMilliseconds} ms");
        }

        private static string Since(Stopwatch? total)
            => total == null ? "" : $", od startu {total.ElapsedMilliseconds} ms";

        private static void Write(Action<string> write, object? scope, string text)
        {
            try
            {
                // With scope "Doc 7" the line reads "[czas] Doc 7 | name — start"; without a scope
                // it reads "[czas] name — start".
                var prefix = scope == null ? "[czas]" : $"[czas] {scope} |";
                write(prefix + " " + text);
            }
            catch
            {
                // Pomiar nie może przerwać wystawiania dokumentu — strata wpisu jest znośna.
            }
        }

        private sealed class StageScope : IDisposable
        {
            private readonly string _name;
            private readonly Action<string> _write;
            private readonly object? _scope;
            private readonly Stopwatch? _total;
            private readonly object? _poprzedniZakres;
            private readonly bool _ustawilZakres;
            private readonly Stopwatch _sw = Stopwatch.StartNew();

            public StageScope(string name, Action<string> write, object? scope, Stopwatch? total)
            {
                _name = name;
                _write = write;
                // An inherited ambient scope only labels this stage's own lines. Only an explicit
                // scope is installed as the new ambient value.
                _scope = scope ?? StageTrace._ambientScope.Value;
                _total = total;

                if (scope != null)
                {
                    _poprzedniZakres = StageTrace._ambientScope.Value;
                    StageTrace._ambientScope.Value = scope;
                    _ustawilZakres = true;
                }

                StageTrace.Write(_write, _scope, name + " — start");
            }

            public void Dispose()
            {
                _sw.Stop();
                StageTrace.Write(_write, _scope, $"{_name} — koniec: {_sw.ElapsedMilliseconds} ms{StageTrace.Since(_total)}");

                // Puts back the value seen at construction, so nested stages must be disposed
                // innermost first for the outer scope to return.
                if (_ustawilZakres) StageTrace._ambientScope.Value = _poprzedniZakres;
            }
        }
    }

    /// <summary>
    /// Rozszerzenia ILogger do pomiaru etapów wystawiania dokumentu.
    /// </summary>
    public static class StageTraceLoggerExtensions
    {
        /// <summary>
        /// Delegates to StageTrace.Total, so the result depends only on the timing switch: a
        /// running stopwatch or null.
        /// </summary>
        public static Stopwatch? TraceTotal(this ILogger logger) => StageTrace.Total();

        private static void WriteTrace(this ILogger logger, string text)
        {
            // Nawiasy {…} w treści zostałyby potraktowane jako nazwy właściwości formatu strukturalnego.
            logger.LogInformation(text.Replace("{", "{{").Replace("}", "}}"));
        }
    }
}
