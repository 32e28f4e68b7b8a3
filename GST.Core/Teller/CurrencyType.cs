namespace GST.Core.Teller
{
    /// <summary>
    /// A currency (row of Currency).
    /// </summary>
    public class CurrencyType
    {
        public short IdCurrency { get; set; }
        public string Name { get; set; }
    }
}
