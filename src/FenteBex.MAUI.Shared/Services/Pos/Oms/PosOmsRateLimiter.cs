/*
 * Keeps a sliding one-minute log of API calls per pool under one shared lock. Pools are keyed by
 * API kind, normalized URL and a SHA-256 hash of the token. Configure sets a pool's total and the
 * part of it reserved for receipts. RecordReceipt logs receipts with no limit check, while
 * WaitAsync holds other calls until they fit outside the reserve. A reconfigure pulses a signal so
 * that waiters check again.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using FenteBex.Printers;

namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Wspólny budżet zapytań/min dla procesu i tego samego konta API.</summary>
public sealed class PosOmsRateLimiter(TimeProvider time)
{
    private readonly Dictionary<string, Pool> _pools = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// Integer division, then clamp: 60 gives 20, 6 gives 5 (raised from 2) and 120 gives 30
    /// (capped from 40).
    /// </summary>
    public static int BudgetFor(int total) => Math.Clamp(total / 3, 5, 30);

    public static string Key(string kind, string url, string token)
    {
        var normalizedUrl = url.Trim().TrimEnd('/').ToLowerInvariant();
        return $"{kind}|{normalizedUrl}|{Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)))}";
    }

    public static string Key(FiscalUserSettings s)
    {
        return PosOmsKinds.FromApplicationType(s.ApplicationType) == PosOmsKind.BaseLinker
            ? Key("baselinker", BaseLinkerPosOmsGateway.ApiUrl(s.ApiBaseUrl), s.TokenAPI)
            : Key("sellasist", SellasistPosOmsGateway.ApiRoot(s.ApiBaseUrl), s.TokenAPI);
    }

    public void Configure(FiscalUserSettings s)
    {
        var total = Math.Max(1, s.ApiLimitPerMinute);
        Configure(Key(s), total, Math.Clamp(s.ApiReceiptReservePerMinute, 0, total));
    }

    internal void EnsureConfigured(FiscalUserSettings s)
    {
        lock (_gate)
            if (!_pools.ContainsKey(Key(s))) Configure(s);
    }

    public void Configure(string key, int total, int reserve)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(total, 1);
        if (reserve < 0 || reserve > total) throw new ArgumentOutOfRangeException(nameof(reserve));
        lock (_gate)
        {
            if (!_pools.TryGetValue(key, out var pool)) { _pools[key] = new(total, reserve); return; }
            if (pool.Total != total || pool.Reserve != reserve)
            {
                pool.Total = total; pool.Reserve = reserve; Pulse(pool);
            }
        }
    }

    public void RecordReceipt(FiscalUserSettings s) { EnsureConfigured(s); RecordReceipt(Key(s)); }
    internal void RecordReceipt(string key)
    {
        lock (_gate)
        {
            // A receipt for an unknown key creates a pool with 60 total and 40 reserved.
            if (!_pools.TryGetValue(key, out var pool)) _pools[key] = pool = new(60, 40);
            var now = time.GetUtcNow(); Prune(pool, now); pool.Calls.Enqueue((now, true));
        }
    }

    public async Task WaitAsync(string key, int perMinute, CancellationToken ct)
    {
        while (true)
        {
            ct.ThrowIfCancellationRequested();
            TimeSpan delay;
            Task waitChanged;
            lock (_gate)
            {
                if (!_pools.TryGetValue(key, out var pool))
                    _pools[key] = pool = new(Math.Max(1, perMinute), 0);
                var now = time.GetUtcNow(); Prune(pool, now);
                // A call passes only if the minute's calls stay under Total and its non-receipt
                // calls stay under Total minus Reserve. With 60 and 40, the 21st non-receipt call
                // waits even if few receipts are logged.
                if (pool.Calls.Count < pool.Total
                    && pool.Calls.Count(x => !x.IsReceipt) < pool.Total - pool.Reserve)
                { pool.Calls.Enqueue((now, false)); break; }
                // When everything is reserved, no expiry frees room, so only a pulse wakes the
                // waiter. Otherwise it sleeps until the oldest entry turns one minute old and gets
                // pruned.
                delay = pool.Total == pool.Reserve || !pool.Calls.TryPeek(out var first)
                    ? Timeout.InfiniteTimeSpan : first.At.AddMinutes(1) - now;
                waitChanged = pool.Changed.Task;
            }
            using var delayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            var elapsed = Task.Delay(delay, time, delayCts.Token);
            await Task.WhenAny(elapsed, waitChanged).WaitAsync(ct).ConfigureAwait(false);
            // Cancelling stops a leftover timer when the pulse won the race. The loop then checks
            // the pool again under the lock.
            await delayCts.CancelAsync().ConfigureAwait(false);
        }
    }

    public int CountLastMinute(string key)
    {
        lock (_gate)
        {
            if (!_pools.TryGetValue(key, out var pool)) return 0;
            Prune(pool, time.GetUtcNow()); return pool.Calls.Count;
        }
    }

    private static TaskCompletionSource NewSignal() =>
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static void Pulse(Pool pool)
    {
        // The fresh signal is installed before the old one completes, so a woken waiter captures
        // the new task on its next pass.
        var old = pool.Changed; pool.Changed = NewSignal(); old.TrySetResult();
    }

    private void Prune(Pool pool, DateTimeOffset now)
    {
        while (pool.Calls.TryPeek(out var oldest) && oldest.At <= now.AddMinutes(-1)) pool.Calls.Dequeue();
    }

    private sealed class Pool(int total, int reserve)
    {
        public int Total = total, Reserve = reserve;
        public readonly Queue<(DateTimeOffset At, bool IsReceipt)> Calls = [];
        public TaskCompletionSource Changed = NewSignal();
    }
}
