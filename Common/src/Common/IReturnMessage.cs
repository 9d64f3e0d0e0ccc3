/*
 * Result of a device call: status, optional text and transaction id.
 */
using System;

namespace USBIO
{
    public interface IReturnMessage
    {
        public ReturnStatus Status { get; }
        public String? Message { get; }
        public int TransactionID { get; }
    }
}
