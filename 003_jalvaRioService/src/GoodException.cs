using System;

namespace jalvaRio.Service
{
    /// <summary>
    /// Ends an update run early; the message for the user is already set.
    /// </summary>
    class GoodException : Exception
    {
        public GoodException(string message) : base(message)
        {
        }
    }
}
