namespace GST.Core.Teller
{
    /// <summary>
    /// States of a teller movement (stored as their number). Names used by different callers for
    /// the same state share a value.
    /// </summary>
    public enum enStatus
    {
        /// <summary>Made, waiting for its payment.</summary>
        Opened = 1,
        Original = 1,
        /// <summary>Paid.</summary>
        Active = 2,
        Normal = 2,
        /// <summary>Cancelled, refunded or rejected.</summary>
        Cancel = 3,
        Refunded = 3
    }

    /// <summary>
    /// The way an amount goes in the teller: in or out.
    /// </summary>
    public enum enSign
    {
        Positive = 1,
        Negative = -1
    }
}
