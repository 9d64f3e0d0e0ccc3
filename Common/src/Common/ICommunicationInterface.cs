/*
 * Contract each USB-to-IO device driver implements. Instance members act on one opened device. The
 * static abstract members are called on the implementing type itself, so discovery and Open work
 * before any instance exists.
 */
using System;
using System.Numerics;

namespace USBIO
{
    public interface ICommunicationInterface
    {
        String SerialNumber { get; }

        IReturnMessage Close();
        IReturnMessage Reset();
        IReturnMessage Identify();

        IReturnMessage Dispatch(IMessage message);
        static abstract int ProtocolFlags { get; }

        static abstract USBInfo[] GetInterfaceEventRegistrationInfo();
        static abstract IReturnMessage ListAvailableInterfaces(out InterfaceInfo[] AvailableInterfaces);
        static abstract IReturnMessage Open(String serialNumber, out ICommunicationInterface deviceInstance);

        public uint CoerceClockRate(IOProtocol p, uint inputClockRate);

    }
}
