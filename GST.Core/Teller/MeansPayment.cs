namespace GST.Core.Teller
{
    /// <summary>
    /// A means of payment an operation takes (row of TypeOperationMeans), and the value it brings
    /// in; Value is null when it brings the operation's first value.
    /// </summary>
    public class MeansPayment
    {
        public int IdMeans { get; set; }
        public string Name { get; set; }
        public Value Value { get; set; }
    }
}
