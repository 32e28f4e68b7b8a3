/*
 * Signals that no client exists for a given key, and names that key in its message.
 */
using System;

namespace GST.Core.Security.Exceptions
{
    public class ClientNotExistException : Exception
    {
        public ClientNotExistException(string key) : base("No existe el cliente " + key)
        {
        }
    }
}
