namespace GST.Core.Teller
{
    /// <summary>
    /// A kind of value: cash, electronic money, a client's account, a tax withheld (row of TypeValue).
    /// </summary>
    public class TypeValue
    {
        public short IdTypeValue { get; set; }
        public string Name { get; set; }
    }
}
