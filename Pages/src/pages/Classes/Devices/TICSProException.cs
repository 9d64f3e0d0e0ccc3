/*
 * Defines the application's exception type, which carries an ExceptionSeverity along with the
 * usual message and optional inner exception; each constructor sets the severity to Unknown when
 * the caller gives none.
 */
namespace Pages
{
    public class TICSProException : Exception
    {
        /// <summary>
        /// A public field, so the severity can still be changed after construction.
        /// </summary>
        public ExceptionSeverity Severity;

        public TICSProException(ExceptionSeverity severity = ExceptionSeverity.Unknown) : base()
        {
            this.Severity = severity;
        }

        public TICSProException(string message, ExceptionSeverity severity = ExceptionSeverity.Unknown) : base(message)
        {
            this.Severity = severity;
        }

        public TICSProException(string message, Exception innerException, ExceptionSeverity severity = ExceptionSeverity.Unknown) : base(message, innerException)
        {
            this.Severity = severity;
        }
    }
}
