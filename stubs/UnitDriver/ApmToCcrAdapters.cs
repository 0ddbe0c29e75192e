// Stand-in for the host's driver framework (UnitDriverBase.UnitControlProtocol.Source), which no
// package registry serves: socket operations whose outcome is posted to CCR ports. Each runs on
// the caller's thread, so the socket's ReceiveTimeout holds; none throws.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Microsoft.Ccr.Core;

namespace UnitDriverBase.UnitControlProtocol.Source
{
    public static class ApmToCcrAdapters
    {
        public static void Connect(TcpClient tcpClient, IPAddress address, int port, out Port<EmptyValue> resultOk, Port<Exception> resultFailure)
        {
            resultOk = new Port<EmptyValue>();
            try
            {
                tcpClient.Connect(address, port);
                resultOk.Post(new EmptyValue());
            }
            catch (Exception exception)
            {
                resultFailure.Post(exception);
            }
        }

        public static PortSet<int, Exception> Read(Stream stream, byte[] buffer, int offset, int count)
        {
            PortSet<int, Exception> result = new PortSet<int, Exception>();
            try
            {
                result.P0.Post(stream.Read(buffer, offset, count));
            }
            catch (Exception exception)
            {
                result.P1.Post(exception);
            }
            return result;
        }

        public static PortSet<EmptyValue, Exception> Write(Stream stream, byte[] buffer, int offset, int count)
        {
            PortSet<EmptyValue, Exception> result = new PortSet<EmptyValue, Exception>();
            try
            {
                stream.Write(buffer, offset, count);
                result.P0.Post(new EmptyValue());
            }
            catch (Exception exception)
            {
                result.P1.Post(exception);
            }
            return result;
        }
    }
}
