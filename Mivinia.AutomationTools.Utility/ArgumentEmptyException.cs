using System;

namespace Mivinia.AutomationTools.Utility
{
    /// <summary>
    /// Thrown when a string argument is empty or contains only whitespace.
    /// </summary>
    public class ArgumentEmptyException : ArgumentException
    {
        public ArgumentEmptyException(string parameterName)
            : base("Value must not be empty or whitespace.", parameterName)
        {
        }
    }
}
