/*
 * Defines the exceptions thrown when a method edit cannot go ahead. All of them share the abstract
 * ModificationException base, so a single catch clause covers every kind. UnsupportedEditException
 * derives from AbortedEditException, so a handler for aborted edits also receives unsupported
 * ones. NotImplementedEditException and NonFatalNotImplementedEditException are separate siblings
 * under the base; neither derives from the other, so each must be caught by its own type or by the
 * base.
 */
using System;

namespace AlreTro.Modification
{
    /// <summary>
    /// Abstract with protected constructors, so only the derived kinds below can be thrown.
    /// </summary>
    public abstract class ModificationException : Exception
    {
        protected ModificationException(string message)
            : base(message)
        {
        }

        protected ModificationException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class AbortedEditException : ModificationException
    {
        public AbortedEditException(string message)
            : base(message)
        {
        }

        public AbortedEditException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class BadEditException : ModificationException
    {
        public BadEditException(string message)
            : base(message)
        {
        }

        public BadEditException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Caught by any handler for AbortedEditException, because it derives from that class.
    /// </summary>
    public class UnsupportedEditException : AbortedEditException
    {
        public UnsupportedEditException(string message)
            : base(message)
        {
        }

        public UnsupportedEditException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    public class NotImplementedEditException : ModificationException
    {
        public NotImplementedEditException(string message)
            : base(message)
        {
        }

        public NotImplementedEditException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// Not related to NotImplementedEditException by inheritance; catching one does not catch the
    /// other.
    /// </summary>
    public class NonFatalNotImplementedEditException : ModificationException
    {
        public NonFatalNotImplementedEditException(string message)
            : base(message)
        {
        }

        public NonFatalNotImplementedEditException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
