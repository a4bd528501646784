using System;

namespace BaseLibrary
{
    /// <summary>
    /// A packet or buffer that breaks the protocol's rules
    /// </summary>
    public class ProtocolException : Exception
    {
        public enum ExceptionType
        {
            None,
            Invalid,
            MustNotBeZero
        }

        public ExceptionType exceptionType;
        /// <summary>
        /// For the user: the packet text with the position of the fault marked, and what is wrong there (either may be null)
        /// </summary>
        public string cosmeticMessage1;
        public string cosmeticMessage2;

        public ProtocolException()
        {
        }

        /// <summary>
        /// source becomes the inner exception only when it is an Exception; any other object is not
        /// stored.
        /// </summary>
        public ProtocolException(string message, object source) : base(message, source as Exception)
        {
        }

        public ProtocolException(string message, object source, ExceptionType exceptionType) : base(message, source as Exception)
        {
            this.exceptionType = exceptionType;
        }
    }

    /// <summary>
    /// The program reached a state it should never reach
    /// </summary>
    public class ProgrammingException : Exception
    {
        public ProgrammingException(string message) : base(message)
        {
        }

        public ProgrammingException(string message, object source) : base(message, source as Exception)
        {
        }
    }

    public class ExceptionPortInUse : Exception
    {
        public ExceptionPortInUse(string message) : base(message)
        {
        }
    }

    public class ExceptionNeedsAnOverrideMethod : Exception
    {
        /// <summary>
        /// The message gains the source's text, e.g. "x - override needed in Foo".
        /// </summary>
        public ExceptionNeedsAnOverrideMethod(string message, object source) : base(message + " - override needed in " + source)
        {
        }

        /// <summary>
        /// A null method gives an empty name instead of throwing.
        /// </summary>
        public ExceptionNeedsAnOverrideMethod(string message, System.Reflection.MethodBase method, object source)
            : base(message + " - override of " + method?.Name + " needed in " + source)
        {
        }
    }
}
