namespace USBIO
{
    /// <summary>
    /// The supertype for messages  to be sent to the ICommunicationInterface Dispatch method.
    /// IMessages are the only parameter to the dispatcher method.  Thus all relevant data must
    /// be encapsulated here.  Implementing types should include handling for setting of the 
    /// return parameters applicable.
    /// </summary>
    public interface IMessage
    {
        public int ID { get; }
        /// <summary>
        /// Dispatch receives only the IMessage, so Command is what selects the operation.
        /// </summary>
        public MessageCommand Command { get; }
    }
}
