using System;

namespace RennoRio.Business
{
    /// <summary>
    /// An error the user can correct, such as a definition name that is taken.
    /// </summary>
    [Serializable]
    public class NonFatalException : Exception
    {
        public NonFatalException(string message)
            : base(message)
        {
        }
    }
}
