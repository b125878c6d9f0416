/*
 * An Exception subclass whose only constructor takes the message text.
 */
using System;

namespace AlreTro.StrippingControls
{
    public class InvalidStrippingControlAttributeException : Exception
    {
        public InvalidStrippingControlAttributeException(string message) : base(message)
        {
        }
    }
}
