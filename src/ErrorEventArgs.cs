using System;

namespace ZendaRen.SpravkaBK.Reporting
{
    /// <summary>
    /// Carries the exception raised while building a statement's pages.
    /// </summary>
    public class ErrorEventArgs : EventArgs
    {
        public Exception Error { get; private set; }

        public ErrorEventArgs(Exception error)
        {
            Error = error;
        }
    }
}
