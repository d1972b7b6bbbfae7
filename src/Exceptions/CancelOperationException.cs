using System;

namespace Plugin.App.Exceptions
{
    /// <summary>The user closed a window without going on.</summary>
    public class CancelOperationException : Exception
    {
        public CancelOperationException(string message)
            : base(message)
        {
        }
    }
}
