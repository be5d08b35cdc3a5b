/*
 * An exception type for server errors that carries only a message.
 */
using System;

namespace Cydemex.TalroZa.Server.Common.Exceptions
{
    public class CydemexServerException : Exception
    {
        public CydemexServerException(string message)
            : base(message)
        {
        }
    }
}
