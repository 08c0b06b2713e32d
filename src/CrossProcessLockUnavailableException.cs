using System;

namespace OmegaLauncher.Core
{
    /// <summary>Another launcher process holds the operation lock.</summary>
    public class CrossProcessLockUnavailableException : Exception
    {
        public CrossProcessLockUnavailableException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
