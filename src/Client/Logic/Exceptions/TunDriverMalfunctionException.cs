/*
 * Exception that only passes its message on to the base Exception.
 */
using System;


namespace Shared.Client.Logic.Exceptions
{
    public class TunDriverMalfunctionException : Exception
    {
        public TunDriverMalfunctionException(string message) : base(message)
        {
        }
    }
}
