namespace GST.Core.Security
{
    /// <summary>
    /// The client's status, stored as its character. Activated and Enable are the same status.
    /// </summary>
    public enum EnStatusClient
    {
        INICIAL = 'I',
        Activated = 'A',
        Enable = 'A'
    }

    public enum EnClientSex
    {
        M = 'M',
        F = 'F',
        X = 'X'
    }
}
