/*
 * Exception for malformed command-line arguments, thrown during parsing and reported separately by
 * Main.
 */
using System;

namespace ConfigUpdateTool
{
    public class ConfigUpdateToolException : ApplicationException
    {
        public ConfigUpdateToolException(string message)
            : base(message)
        {
        }
    }

}
