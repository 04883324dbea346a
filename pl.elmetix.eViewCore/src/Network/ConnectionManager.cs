/*
 * Holds a TCP client and its stream and closes both on Disconnect or explicit disposal. It ignores
 * close errors and nulls the fields, so repeated calls do nothing.
 */
using System;
using System.Net.Sockets;


 
namespace pl.elmetix.eViewCore.Network
{
    public class ConnectionManager : IDisposable
    {
        private TcpClient _client;
        private NetworkStream _stream;
        public void Disconnect()
        {
            try
            {
                _stream?.Close();
            }
            catch
            {
            }

            try
            {
                _client?.Close();
            }
            catch { }

            _stream = null;
            _client = null;
        }

 
        void IDisposable.Dispose()
        {
            Disconnect();
        }
    }
}
