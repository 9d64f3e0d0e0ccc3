/*
 * Simulated device that implements ICommunicationInterface without hardware, so callers can
 * exercise the USBIO message flow. ERR is the IReturnMessage it returns, and successes hand back
 * the shared ERR.OK instance. Discovery reports one interface with 100 GPIOs, one I2C bus and one
 * SPI bus, and Open simply constructs a Simulation for the given serial number. Dispatch routes
 * each message by its Command, checks that the message has the matching concrete type, and fills
 * in only the result fields callers read back. Apart from the serial number, no device state is
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using USBIO;

namespace Simulation
{
    /// <summary>
    /// Concrete return message. Status and Message are fixed at construction, and TransactionID
    /// defaults to -1 when none is given.
    /// </summary>
    class ERR : IReturnMessage
    {
        /// <summary>
        /// Shared by the success paths below and created with status OK, no message and transaction
        /// id -1.
        /// </summary>
        public static ERR OK = new ERR(ReturnStatus.OK);
        public ERR(ReturnStatus status, String? message = null, int transactionID = -1)
        {
            this.Status = status;
            this.Message = message;
            this.TransactionID = transactionID;
        }

        public ReturnStatus Status { get; private set; }

        public string? Message { get; private set; }

        public int TransactionID { get; internal set; }
    }

    public class Simulation : USBIO.ICommunicationInterface
    {
        public Simulation(String serialNumber)
        {
            this.SerialNumber = serialNumber;
        }

        public String SerialNumber { get; private set; }

        /// <summary>
        /// The flags are distinct bits, so their sum equals their OR: 0x01 + 0x02 + 0x08 = 11
        /// (0x0B), marking GPIO, I2C and SPI as supported.
        /// </summary>
        public static int ProtocolFlags { get; } = (int)IOProtocol.GPIO + (int)IOProtocol.I2C + (int)IOProtocol.SPI;

        public static IReturnMessage ListAvailableInterfaces(out InterfaceInfo[] interfaces)
        {
            var ioc = new Dictionary<IOProtocol, int>();
            ioc.Add(IOProtocol.GPIO, 100);           // 100 GPIOs for this device.
            ioc.Add(IOProtocol.I2C, 1);              // One I2C bus is implemented.
            ioc.Add(IOProtocol.SPI, 1);              // One SPI bus is implemented.

            // A single interface entry is reported, built from the counts above.
            interfaces = [new InterfaceInfo("n/a", ioc)];

            return ERR.OK;
        }

        /// <summary>
        /// No clock limits are simulated, so any requested rate comes back unchanged; for example,
        /// 400000 stays 400000.
        /// </summary>
        public uint CoerceClockRate(IOProtocol p, uint inputClockRate)
        {
            return inputClockRate;
        }

        public static USBInfo[] GetInterfaceEventRegistrationInfo()
        {
            return [new USBInfo(0, 0)];
        }

        /// <summary>
        /// No lookup is done: any serial number, including an unknown one, yields a new instance
        /// and OK.
        /// </summary>
        public static IReturnMessage Open(String serialNumber, out ICommunicationInterface deviceInstance) 
        {
            deviceInstance = new Simulation(serialNumber);
            return ERR.OK;
        }

        public IReturnMessage Close()
        {
            return ERR.OK;
        }

        public IReturnMessage Reset()
        {
            return ERR.OK;
        }

        public IReturnMessage Identify()
        {
            return ERR.OK;
        }

        /// <summary>
        /// If a command's message is not of the expected concrete type, the result is
        /// ERR_BAD_COMMAND naming the command, rather than an exception.
        /// </summary>
        public IReturnMessage Dispatch(IMessage message)
        {
            switch (message.Command)
            {
                case MessageCommand.PROTOCOL_WRITE:
                case MessageCommand.PROTOCOL_READ:
                    if (message is RegisterIOMessage ioMessage)
                    {
                        // Reports every requested address as processed: a three-element Address
                        // array gives Processed 3, and an empty one gives 0.
                        ioMessage.Processed = (uint)ioMessage.Address.Length;
                        return ERR.OK;
                    }
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Message command was {message.Command}, but message was not RegisterIOMessage.");
                case MessageCommand.PROTOCOL_SCAN:
                    if (message is ScanProtocolMessage scanMessage)
                    {
                        // Scans find nothing. FoundAddresses becomes an empty array rather than
                        // null, so callers can iterate it directly.
                        scanMessage.FoundAddresses= Array.Empty<uint>();
                        return ERR.OK;
                    }
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Message command was PROTOCOL_SCAN, but message was not ScanProtocolMessage.");

                case MessageCommand.PROTOCOL_SET:
                case MessageCommand.PROTOCOL_GET:
                case MessageCommand.PROTOCOL_DELETE:
                case MessageCommand.PROTOCOL_RESET:
                    // Configuration commands only check the message type and succeed. Nothing is
                    // stored, so PROTOCOL_GET leaves the message as it was.
                    if (message is ConfigureProtocolMessage configMessage)
                    {
                        return ERR.OK;
                    }
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Message command was {message.Command}, but message was not ConfigureProtocolMessage.");
                case MessageCommand.PROTOCOL_MOVE:
                    if (message is MoveProtocolMessage moveMessage)
                    {
                        return ERR.OK;
                    }
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Message command was {message.Command}, but message was not MoveProtocolMessage.");

                case MessageCommand.GPIO_SET:
                    if (message is WriteGPIOMessage writeMessage)
                    {
                        return ERR.OK;
                    }
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Message command was GPIO_SET, but message was not ConfigureGPIOMessage.");
                case MessageCommand.GPIO_GET:
                    if (message is ReadGPIOMessage readMessage)
                    {
                        // Allocates one state per requested address and reports each as NoChange.
                        // Two addresses give [NoChange, NoChange], and no addresses give an empty
                        // array.
                        readMessage.GPIOStates = new GPIOState[readMessage.GPIOAddresses.Length];
                        for(int i = 0; i < readMessage.GPIOAddresses.Length; i++)
                        {
                            readMessage.GPIOStates[i] = GPIOState.NoChange;
                        }
                        return ERR.OK;
                    }
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Message command was GPIO_GET, but message was not ConfigureGPIOMessage.");
                case MessageCommand.GENERAL_IDENTIFY:
                    // Routed to Identify, so direct and dispatched calls give the same result.
                    return Identify();
                case MessageCommand.GENERAL_CLOSE:
                case MessageCommand.GENERAL_RESET:
                    return ERR.OK;
                // Listing and opening are static operations on the type, so a dispatched instance
                // refuses them with ERR_NOT_SUPPORTED.
                case MessageCommand.GENERAL_LIST:
                case MessageCommand.GENERAL_OPEN:
                    return new ERR(ReturnStatus.ERR_NOT_SUPPORTED, $"Instances of interfaces do not support {message.Command} command.");
                default:
                    return new ERR(ReturnStatus.ERR_BAD_COMMAND, $"Command {message.Command} not recognized.");
            }
        }
    }
}
