/*
 * Wraps a UdpAnySourceMulticastClient for one multicast address and port and turns its
 * asynchronous calls into events. Open builds a new client and starts the group join on the
 * dispatcher. OpenCallback sets buffer sizes, raises Joined and starts a receive loop in which
 * each completed receive raises PacketReceived and queues the next receive. Sends to the group or
 * to one endpoint proceed only while joined. Socket errors go to one handler, which reopens the
 * channel on a connection reset and otherwise shows a message.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using Venetasoft.WP7;

namespace SecurityToolkit
{
    /// <summary>
    /// IsJoined gates every send and receive. IsDisposed, set when the client is released and
    /// cleared by Open, lets late callbacks skip a released client.
    /// </summary>
    public class UdpAnySourceMulticastChannel : Base
    {
        private UdpAnySourceMulticastClient Client { get; set; }
        public event EventHandler<UdpPacketReceivedEventArgs> PacketReceived;
        public event EventHandler Joined;
        public event EventHandler BeforeClose;

        public bool IsDisposed { get; private set; }
        public bool IsJoined { get; private set; }
        private byte[] ReceiveBuffer { get; set; }
        private string Address { get; set; }
        private int Port { get; set; }
        private int MaxBufferSize { get; set; }

        /// <summary>
        /// Copies of the latest datagram sent to and received from the group; neither is read
        /// within this class.
        /// </summary>
        public byte[] lastSentDatagram;
        public byte[] lastReceivedDatagram;
        /// <summary>
        /// True from the start of a join until OpenCallback runs, so a second Open in the meantime
        /// does not start another join.
        /// </summary>
        private bool _joinPending;

        public UdpAnySourceMulticastChannel(string address, int port)
            : this(IPAddress.Parse(address), port, 1024)
        { 
 
        }

        /// <summary>
        /// The receive array is allocated once at this size and reused by every receive.
        /// </summary>
        public UdpAnySourceMulticastChannel(IPAddress address, int port, int maxBufferSize = 1024)
        {
            Address = address.ToString();
            Port = port;
            MaxBufferSize = maxBufferSize;
            ReceiveBuffer = new byte[maxBufferSize];
        }

        public void Open()
        {
            
            try
            {
                // Reopening always replaces the client, so a socket from a failed or reset join is
                // not reused. The new client joins again, even if the old one was joined.
                if (this.Client != null)
                {
                    this.Client.Dispose();
                    this.Client = null;
                    this.IsJoined = false;
                }
                
                this.Client = new UdpAnySourceMulticastClient(IPAddress.Parse(Address), Port);
                this.IsDisposed = false;

                if (!this.IsJoined && !_joinPending && this.Client != null)
                {
                    this._joinPending = true;

                    // The queued join uses whichever client is current when the dispatcher runs
                    // it; if the client is gone by then, it only clears the pending flag.
                    Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        #region Execute

                        if (this.Client == null)
                        {
                            this._joinPending = false;
                            return;
                        }


                        this.Client.BeginJoinGroup(new AsyncCallback(this.OpenCallback), null);

                        #endregion
                    }));
                }
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
            }
        }

        /// <summary>
        /// Completes the join on the current client, sets the buffer sizes and turns off loopback
        /// so this machine does not receive its own group sends, then raises Joined and starts
        /// receiving on the dispatcher.
        /// </summary>
        private void OpenCallback(IAsyncResult result)
        {
            try
            {
                // The join is over, whether it succeeded or not, so a later Open may start another.
                this._joinPending = false;

                if (this.Client != null)
                {
                    this.Client.EndJoinGroup(result);
                }
                else
                {
                    return;
                }

                // Set only after EndJoinGroup returns; if that call throws, the channel stays
                // unjoined.
                this.IsJoined = true;

                this.Client.ReceiveBufferSize = this.MaxBufferSize;
                this.Client.SendBufferSize = this.MaxBufferSize;
                this.Client.MulticastLoopback = false;

                Deployment.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    #region Execute

                    this.OnJoined();

                    this.Receive();

                    #endregion
                }));
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
            }
        }

        /// <summary>
        /// Raises BeforeClose while the client still exists, then releases the client; Open can
        /// later build a new one.
        /// </summary>
        public void Close()
        {
            this.OnBeforeClose();

            this.IsJoined = false;

            // Not base.Dispose, which runs once: a channel that was opened again must close again.
            this.DisposeBaseManagedResource();
        }

        /// <summary>
        /// Formats the text and sends its UTF-8 bytes to the group; nothing is sent when not
        /// joined.
        /// </summary>
        public void Send(string format, params object[] args)
        {
            try
            {
                if (this.IsJoined)
                {
                    byte[] buffer = Encoding.UTF8.GetBytes(string.Format(format, args));
                    
                    this.lastSentDatagram = new byte[buffer.Length];
                    Buffer.BlockCopy(buffer, 0, this.lastSentDatagram, 0, this.lastSentDatagram.Length);

                    if (this.Client!=null)
                    {
                        this.Client.BeginSendToGroup(buffer, 0, buffer.Length, new AsyncCallback(SendToGroupCallback), null);
                    }
                }
            }
            catch (SocketException socketEx)
            {
                this.HandleSocketException(socketEx);
            }
            catch (InvalidOperationException )
            {
                // Throws when the client has been disposed... Just ignore it.
            }
        }

        /// <summary>
        /// The send is only begun here; its outcome arrives in SendToGroupCallback.
        /// </summary>
        public void Send(byte[] data)
        {
            try
            {
                if (this.IsJoined)
                {
                   // A lone zero byte is sent but not kept as lastSentDatagram.
                   if (data.Length!=1 || data[0]!=0)
                   {
                       this.lastSentDatagram = new byte[data.Length];
                       Buffer.BlockCopy(data, 0, this.lastSentDatagram, 0, this.lastSentDatagram.Length);
                   }
                     
                    
                    if (this.Client != null)
                    {
                        this.Client.BeginSendToGroup(data, 0, data.Length, new AsyncCallback(SendToGroupCallback), null);
                    }
                }
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
            }
            catch (InvalidOperationException )
            {
                //throws when the client has been disposed
            }
        }

        /// <summary>
        /// Ends a group send unless the channel was closed in the meantime.
        /// </summary>
        private void SendToGroupCallback(IAsyncResult result)
        {
            try
            {
                if (!this.IsDisposed && this.Client != null)
                {
                    this.Client.EndSendToGroup(result);
                }
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
            }
            catch (Exception exp)
            {

                base.RaiseError(this, "SendToGroupCallback", exp);

                if (this.IsDisposed)
                {
                    return;
                }

                // Any non-socket send failure is handled by reopening the channel. Close releases
                // the client first, and Open then builds a new one.
                this.Close();
                this.Open();
            }
        }

        /// <summary>
        /// Returns true once the send has been begun, not when it completes; when not joined, it
        /// shows a message and returns false.
        /// </summary>
        public bool SendTo(IPEndPoint endPoint, string format, params object[] args)
        {
            try
            {
                if (this.IsJoined)
                {
                    string text = string.Format(format, args);
                    byte[] buffer = Encoding.UTF8.GetBytes(text);

                    if (this.Client != null)
                    {
                        this.Client.BeginSendTo(buffer, 0, buffer.Length, endPoint, new AsyncCallback(SendToCallback), null);
                    }
                    return true;
                }
                else
                {
                    DiagnosticsHelper.SafeShow("Not joined!");
                    return false;
                }


            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
                return false;
            }
        }

        public bool SendTo(IPEndPoint endPoint, byte[] data)
        {
            try
            {
                // Unlike the text overload, a missing client also makes this return false.
                if (this.IsJoined && this.Client != null)
                {
                    this.Client.BeginSendTo(data, 0, data.Length, endPoint, new AsyncCallback(SendToCallback), null);
                    return true;
                }
                else
                {
                    DiagnosticsHelper.SafeShow("Not joined!");
                    return false;
                }
                
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
                return false;
            }
        }

        private void SendToCallback(IAsyncResult result)
        {
            try
            {
                if (!this.IsDisposed && this.Client != null)
                {
                    this.Client.EndSendTo(result);
                }
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
            }
        }

        /// <summary>
        /// Clears the buffer before each receive so bytes from a longer earlier datagram do not
        /// linger after a shorter one.
        /// </summary>
        private void Receive()
        {
            if (this.IsJoined && this.Client!=null)
            {
                Array.Clear(this.ReceiveBuffer, 0, this.ReceiveBuffer.Length);
                this.Client.BeginReceiveFromGroup(this.ReceiveBuffer, 0, this.ReceiveBuffer.Length, new AsyncCallback(this.ReceiveFromGroupCallback), null);
            }
        }

        /// <summary>
        /// A receive that completes after Close is ignored, which ends the loop. Subscribers get
        /// the shared receive buffer itself, not the copy, so a handler must copy whatever it keeps
        /// before returning, because the next Receive, called right afterwards, clears it.
        /// </summary>
        private void ReceiveFromGroupCallback(IAsyncResult result)
        {
            try
            {
                if (!this.IsDisposed && this.Client != null)
                {
                    IPEndPoint source;
                    this.Client.EndReceiveFromGroup(result, out source);

                    lastReceivedDatagram = new byte[this.ReceiveBuffer.Length];
                    Buffer.BlockCopy(this.ReceiveBuffer, 0, lastReceivedDatagram, 0, lastReceivedDatagram.Length);
                    this.OnReceive(source, this.ReceiveBuffer);
                    this.Receive();
                }
            }
            catch (SocketException socketEx)
            {
                HandleSocketException(socketEx);
            }
            catch (InvalidOperationException)
            {
                //throws when the client has been disposed.
            }
        }

        private void OnReceive(IPEndPoint source, byte[] data)
        {
            // The handler list is read once into a local, so an unsubscribe between the null check
            // and the call cannot leave it null.
            var _event = this.PacketReceived;
            if (_event != null)
            {
                _event(this, new UdpPacketReceivedEventArgs(data, source));
            }
        }

        private void OnJoined()
        {
            var _event = this.Joined;
            if (_event != null)
            {
                _event(this, EventArgs.Empty);
            }
        }

        private void OnBeforeClose()
        {
            var _event = this.BeforeClose;
            if (_event != null)
            {
                _event(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// A connection reset counts as losing the group and reopens the channel at once; the other
        /// codes only show a message and leave the state as it is.
        /// </summary>
        private void HandleSocketException(SocketException socketEx)
        {
            if (socketEx.SocketErrorCode == SocketError.NetworkDown)
            {
                DiagnosticsHelper.SafeShow("A SocketExeption has occurred. Please make sure your device is on a Wi-Fi network and the Wi-Fi network is operational");
            }
            else if (socketEx.SocketErrorCode == SocketError.ConnectionReset)
            {
                this.IsJoined = false;
                this.Open();
            }
            else if (socketEx.SocketErrorCode == SocketError.AccessDenied)
            {
                DiagnosticsHelper.SafeShow("An error occurred. Try Again.");
            }
            else
            {
                DiagnosticsHelper.SafeShow(socketEx.Message);
            }
        }

        /// <summary>
        /// Marks the channel disposed before releasing the client, so callbacks that complete
        /// afterwards see IsDisposed and skip the client.
        /// </summary>
        protected override void  DisposeBaseManagedResource()
        {
            IsDisposed = true;

            if (this.Client != null)
            {
                this.Client.Dispose();
                this.Client = null;
            }

            base.DisposeBaseManagedResource();
        }
    }
}
