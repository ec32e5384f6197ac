/*
 * Carries a received UDP datagram's raw bytes and its sender endpoint to event handlers, and
 * Message decodes the whole payload as UTF-8 text on each read.
 */
using System;
using System.Net;
using System.Text;

namespace SecurityToolkit
{
    public class UdpPacketReceivedEventArgs : EventArgs
    {
        public string Message { get { return Encoding.UTF8.GetString(this.Data, 0, this.Data.Length); } }
        public IPEndPoint Source { get; set; }
        public byte[] Data { get; private set; }

        public UdpPacketReceivedEventArgs(byte[] data, IPEndPoint source)
        {
            this.Data = data;
            this.Source = source;
        }
    }
}
