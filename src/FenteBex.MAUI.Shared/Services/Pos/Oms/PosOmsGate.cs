/*
 * Counts running exports so callers can check IsBusy. Enter raises the count, and disposing the
 * returned handle lowers it.
 */
namespace FenteBex.MAUI.Shared.Services.Pos.Oms;

/// <summary>Bramka „jeden eksport naraz".</summary>
public sealed class PosOmsGate
{
	private int _busy;

	/// <summary>Coś już wysyła.</summary>
	public bool IsBusy => Volatile.Read(ref _busy) > 0;

	public IDisposable Enter()
	{
		Interlocked.Increment(ref _busy);
		return new Releaser(this);
	}

	private sealed class Releaser(PosOmsGate gate) : IDisposable
	{
		private int _done;
		/// <summary>
		/// Exchange turns repeated Dispose calls into no-ops, so each handle decrements only once.
		/// </summary>
		public void Dispose() { if (Interlocked.Exchange(ref _done, 1) == 0) { Interlocked.Decrement(ref gate._busy); } }
	}
}
