namespace CalmeZa.Shared.Diagnostics
{
    /// <summary>
    /// Przełączniki diagnostyczne sterowane z interfejsu (okno ustawień).
    /// Wartości nie są trwale przechowywane: po restarcie wszystkie wracają na false.
    /// </summary>
    public static class RuntimeTrace
    {
        /// <summary>
        /// Volatile so a change made from the settings window is seen by threads issuing documents
        /// without a lock.
        /// </summary>
        private static volatile bool _documentTiming;

        /// <summary>
        /// Pomiar czasu poszczególnych etapów wystawiania dokumentów.
        /// Nie jest zachowywany po restarcie.
        /// </summary>
        public static bool DocumentTiming
        {
            get => _documentTiming;
            set
            {
                _documentTiming = value;
                // Switching on again while already on resets EnabledAt to the current time.
                EnabledAt = value ? DateTime.Now : null;
            }
        }

        /// <summary>
        /// Chwila, w której pomiar został włączony.
        /// Null oznacza, że pomiar nie jest włączony.
        /// </summary>
        public static DateTime? EnabledAt { get; private set; }
    }
}
