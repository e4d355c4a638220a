/*
 * Classifies how reserved quantities changed for a first advance invoice in the selected original
 * series, and caps a remaining quantity.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CalmeZa.Shared.Utilities;

public sealed record AdvanceReservationQuantity(decimal Before, decimal After);

public static class AdvanceReservationPolicy {
	public static AdvanceReservationChange Classify(bool selectedOriginalSeries,
		bool firstAdvanceInvoice, IReadOnlyList<AdvanceReservationQuantity> quantities) {
		// The result is None unless no quantity is negative or grew and at least one decreased.
		// For example, (5→0, 3→3) is partial and (5→0, 3→0) is full.
		if (!selectedOriginalSeries || !firstAdvanceInvoice || quantities.Count == 0
			|| quantities.Any(q => q.Before < 0 || q.After < 0 || q.After > q.Before)
			|| !quantities.Any(q => q.After < q.Before)) {
			return AdvanceReservationChange.None;
		}
		return quantities.All(q => q.After == 0)
			? AdvanceReservationChange.FullCancellation
			: AdvanceReservationChange.PartialCancellation;
	}

	public static decimal Remaining(decimal current, decimal corrected) {
		if (current < 0 || corrected < 0) throw new ArgumentOutOfRangeException(nameof(corrected));
		return Math.Min(current, corrected);
	}
}
