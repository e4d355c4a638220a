/*
 * Keeps in-flight e-receipt mail tasks with their order numbers so that shutdown can wait a
 * bounded time for them. Track stores each task under a unique ID, and a continuation removes it
 * when the task finishes. DrainAsync waits on a snapshot for up to DrainTimeout, measured by the
 * injected TimeProvider, then logs and returns the order numbers still unsent.
 * EReceiptLinkMailDrainService triggers this when the host stops.
 */
using FenteBex.Printers.Models;
using MidaDex;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;

namespace FenteBex.MAUI.Shared.Services
{
    [LogSource("Link do e-paragonu")]
    public sealed class EReceiptLinkMailQueue
    {
        public static readonly TimeSpan DefaultDrainTimeout = TimeSpan.FromSeconds(35);
        readonly TimeProvider _time;
        readonly Microsoft.Extensions.Logging.ILogger<EReceiptLinkMailQueue> _log;
        long _seq;
        readonly ConcurrentDictionary<long, (Task Task, string OrderNumber)> _pending = new();

        internal TimeSpan DrainTimeout { get; set; } = DefaultDrainTimeout;

        public EReceiptLinkMailQueue(TimeProvider time, Microsoft.Extensions.Logging.ILogger<EReceiptLinkMailQueue> log)
        { _time = time; _log = log; }

        public int PendingCount => _pending.Count;

        public void Track(Task task, string orderNumber)
        {
            // Interlocked keeps IDs unique when several sends are tracked at once.
            long id = Interlocked.Increment(ref _seq);
            _pending[id] = (task, orderNumber ?? "");
            // The entry is removed on success, fault or cancellation alike; an already finished
            // task is removed straight away.
            task.ContinueWith(t => _pending.TryRemove(id, out _),
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }

        public async Task<IReadOnlyList<string>> DrainAsync()
        {
            // Tasks tracked after this snapshot are not awaited.
            var snapshot = _pending.Values.ToList();
            if (snapshot.Count == 0) return Array.Empty<string>();
            _log.LogInformation("Zamykanie programu — czekam na wysłanie {Count} maili z e-paragonem (najwyżej {Seconds} s).",
                snapshot.Count, (int)DrainTimeout.TotalSeconds);
            // Faults and the timeout are both swallowed; only IsCompleted decides what is
            // reported, so faulted sends are not listed.
            try { await Task.WhenAll(snapshot.Select(x => x.Task)).WaitAsync(DrainTimeout, _time).ConfigureAwait(false); }
            catch { }
            var unfinished = snapshot.Where(x => !x.Task.IsCompleted).Select(x => x.OrderNumber).ToList();
            foreach (string order in unfinished)
                _log.LogWarning("Program zamknął się, zanim wysłano mail z e-paragonem dla zamówienia {Order} — wyślij go kupującemu ręcznie.", order);
            return unfinished;
        }
    }

    /// <summary>Przy zamykaniu programu daje czas na dokończenie wysyłki maili.</summary>
    public sealed class EReceiptLinkMailDrainService(EReceiptLinkMailQueue queue) : IHostedService
    {
        public Task StartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        /// <summary>
        /// The host's token is ignored; the wait is bounded only by DrainTimeout.
        /// </summary>
        public Task StopAsync(CancellationToken cancellationToken) => queue.DrainAsync();
    }
}
