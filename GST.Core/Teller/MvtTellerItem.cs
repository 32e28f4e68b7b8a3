namespace GST.Core.Teller
{
    /// <summary>
    /// A line of a teller movement (row of MvtTellerItem): an amount of one value, going one way.
    /// </summary>
    public class MvtTellerItem
    {
        public int NoMvtTeller { get; set; }
        public short IdCurrency { get; set; }
        public int IdValue { get; set; }
        public short IdTypeValue { get; set; }
        public decimal Amount { get; set; }
        public enSign Sign { get; set; }
        public int Quantity { get; set; }
        public bool ValidateInventory { get; set; }
    }
}
