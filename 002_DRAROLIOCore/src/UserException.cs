using System;

namespace DRAROLIO.Core
{
    /// <summary>
    /// An error whose message is meant for the user, with an optional code.
    /// </summary>
    public class UserException : Exception
    {
        public UserException(string message, string code = null) : base(message)
        {
            Code = code;
        }

        public string Code { get; }
    }
}
