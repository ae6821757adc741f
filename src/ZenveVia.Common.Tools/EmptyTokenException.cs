/*
 * Exception signalling a null user token, with a fixed message.
 */
namespace ZenveVia.Common.Tools
{
    using System;

    public class EmptyTokenException : Exception
    {
        public EmptyTokenException()
            : base("User token is null")
        {
        }
    }
}
