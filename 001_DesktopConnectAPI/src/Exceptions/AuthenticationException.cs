/*
 * Raised when signing in or refreshing a token fails; carries the service's error code.
 */
using DesktopConnect.API.Model;
using System;

namespace DesktopConnect.API.Exceptions
{
    public class AuthenticationException : Exception
    {
        public AuthenticationException(string message, AccountAuth account) : this(message, 0, account)
        {
        }

        public AuthenticationException(string message, int errorCode) : this(message, errorCode, null)
        {
        }

        public AuthenticationException(string message, int errorCode, AccountAuth account) : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; }
    }
}
