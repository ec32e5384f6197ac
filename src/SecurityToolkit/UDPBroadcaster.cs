/*
 * Keeps a peer list over a UDP multicast group and exchanges command packets with it.
 * UDPBroadcaster owns one UdpAnySourceMulticastChannel: Join creates and opens it, and when the
 * channel reports Joined, the broadcaster announces its machine name with a WhoAmI broadcast and
 * starts a keep-alive timer. Incoming datagrams are split into a 4-byte command and a parameter
 * block. WhoAmI adds unseen names to Peers and answers them, while other packets go out through
 * NewPacket. SendTo can arm a retry timer that resends the last packet every 3 s until an answer
 * stops it or ten resends pass, after which the broadcaster leaves the group.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows;
using System.Text;
using System.Windows.Threading;
using System.Windows.Resources;
using Venetasoft.WP7;

namespace SecurityToolkit
{
    #region PeerInfo

    /// <summary>
    /// Pairs the endpoint a WhoAmI datagram came from with the name it carried; Peers holds one of
    /// these per distinct name.
    /// </summary>
    public class UDPeer
    {
        public IPEndPoint IpEndPoint;
        public string MachineName = string.Empty;

        // UDPeer class constructor
        public UDPeer(IPEndPoint ipEndPoint, string machineName)
        {
            IpEndPoint = ipEndPoint;
            MachineName = machineName;
        }
    }

    #endregion


    /// <summary>
    /// All timer work runs on the UI dispatcher. lastSendData is written by both send paths and
    /// read by the keep-alive tick to decide whether a keep-alive goes out.
    /// </summary>
    public class UDPBroadcaster : Base
    {
        /// <summary>
        /// Passed to the channel as its receive and send buffer size, so it caps datagram size in
        /// both directions.
        /// </summary>
        public int BufferSize {get;private set;}

        private string _machineName = string.Empty;
        private DateTime lastSendData;
        private DateTime lastReceivedData;
        public List<UDPeer> Peers = new List<UDPeer>(); 
        private DispatcherTimer tmrRetry;
        /// <summary>
        /// -1 means no retry run is active; during a run it counts resends from 0 up to 10.
        /// </summary>
        private int retryCounter = -1;
        /// <summary>
        /// The packet last handed to SendTo, with Source set to where it was sent rather than where
        /// it came from, so ResendLastBytes can repeat it to the same destination.
        /// </summary>
        private UDP.UDPacket lastSentPacket;
        private UdpAnySourceMulticastChannel Channel { get; set; }
        private string GROUP_ADDRESS = "224.0.1.11";
        private int GROUP_PORT = 54329;

        #region Events

        public event EventHandler<ValueEventArgs<UDPeer>> NewPeer;
        public event EventHandler<ValueEventArgs<UDP.UDPacket>> NewPacket;
        public event EventHandler<ValueEventArgs<bool>> OnJoined;

        #endregion

        public UDPBroadcaster() : this(1024, "224.0.1.11", 54329)
        {

        }
        /// <summary>
        /// Only stores settings; no socket exists until Join. The parameterless constructor passes
        /// these same defaults explicitly.
        /// </summary>
        public UDPBroadcaster(int maxMessageSize = 1024, string groupAddress = "224.0.1.11", int groupPort=54329)
        {
            this.BufferSize = maxMessageSize;
            this.GROUP_ADDRESS = groupAddress;
            this.GROUP_PORT = groupPort;
        }


        void Channel_OnErrorMessage(object sender, ErrorEventArgs e)
        {
            RaiseError(sender, e);
        }

        void Channel_OnDebugInfo(object sender, DebugInfoEventArgs e)
        {
            RaiseDebugInfo(sender, e);
        }

        public bool IsJoined { get; private set; }

        /// <summary>
        /// Reuses an existing channel and registers its events only when it creates one, so
        /// handlers are not attached twice. IsJoined turns true later, in Channel_Joined, so a
        /// second Join before then is not refused and reopens the channel.
        /// </summary>
        public void Join(String machineName="")
        {
            if (this.IsJoined)
            {
                base.RaiseError(this, "wa joined!", SeverityType.Warning);
                return;
            }

            base.RaiseDebugInfo(this, "Join", DebugInfoType.Informational);

            // With an empty name the broadcaster still records peers, but it skips the
            // announcement on join and the replies to new peers.
            _machineName = machineName;

            if (this.Channel == null)
            {
                this.Channel = new UdpAnySourceMulticastChannel(IPAddress.Parse(GROUP_ADDRESS), GROUP_PORT, BufferSize);
                this.RegisterEvents();
            }

            this.Channel.Open();
        }

        /// <summary>
        /// Set for the duration of Leave so that send failures raised during teardown are swallowed
        /// instead of reported.
        /// </summary>
        bool isLeaving = false;

        /// <summary>
        /// With disconnect false the channel stays open: timers stop and Peers is emptied, but no
        /// OnJoined(false) is raised. When no channel exists, only IsJoined is reset.
        /// </summary>
        public void Leave(bool disconnect = true)
        {
            
            try
            {
                isLeaving = true;

                base.RaiseDebugInfo(this, "Leave", DebugInfoType.Informational);

                if (Channel != null)
                {
                    StopRetryTimer();

                    this.StopKeepAlive();

                    Peers.Clear();

                    if (disconnect)
                    {
                        if (this.Channel != null)
                        {
                            this.Channel.Close();
                            this.Channel = null;
                        }

                        if (this.OnJoined != null)
                        {
                            this.OnJoined(this, new ValueEventArgs<bool>(false));
                        }
                    }
                }

                this.IsJoined = false;

            }
            catch (Exception exp)
            {
                base.RaiseError(this, "Leave", exp);
            }
            finally
            {
                isLeaving = false;
            }


        }


        /// <summary>
        /// Any pending retry run is cleared first, so only the newest packet is retried.
        /// StopRetryTimer and StartRetryTimer both queue their work on the dispatcher, so this stop
        /// runs before any start queued after it, and the new run gets a fresh timer. The retry run
        /// starts only if the channel accepted the send, which it refuses when not joined.
        /// </summary>
        public void SendTo(IPEndPoint endPoint, UDP.UDPacket packet, bool waitResponse = false)
        {
            try
            {
                if (Channel != null && packet!=null)
                {
                    RaiseDebugInfo(this, "OUT " + endPoint.Address.ToString() + ": " + packet.ToString(), DebugInfoType.Informational);
                }

                if (tmrRetry != null)
                {
                    StopRetryTimer();
                }

                if (Channel != null && packet!=null)
                {
                    lastSendData = DateTime.Now;
                    
                    lastSentPacket = packet.Clone();
                    // Source on the stored packet holds the destination endpoint, which
                    // ResendLastBytes sends to.
                    lastSentPacket.Source = new IPEndPoint(endPoint.Address, endPoint.Port);

                    if (Channel != null && packet != null && Channel.SendTo(endPoint, packet.ByteArray))
                    {
                        if (waitResponse)
                        {
                            StartRetryTimer();
                        }
                    }
                }


            }
            catch (Exception exp)
            {
                if (isLeaving)
                {
                    return;
                }

                RaiseError(this, "SendTo", exp);
            }
        }

        /// <summary>
        /// Each tick checks in order. A missing or unjoined channel, or no stored packet, ends the
        /// run. A count of -1 means StopRetryTimer already ran. A count of 10 is a timeout that
        /// raises an error and leaves the group. Otherwise the tick counts and resends. Example:
        /// ticks 1 to 10 resend with counts 1 to 10, and tick 11, about 33 s after the start, times
        /// out.
        /// </summary>
        private void StartRetryTimer()
        {

            Deployment.Current.Dispatcher.BeginInvoke(
                 new Action(
                     () =>
                     {
                         // Reset even when a timer already exists, which restarts the count of an
                         // active run without creating a second timer.
                         retryCounter = 0;

                         if (tmrRetry == null)
                         {
                             tmrRetry = new DispatcherTimer();
                             tmrRetry.Interval = new TimeSpan(0, 0, 3);
                             tmrRetry.Tick += (e, s) =>
                             {
                                 if (Channel == null || !Channel.IsJoined || lastSentPacket == null)
                                 {
                                     StopRetryTimer();
                                     return;
                                 }

                                 if (retryCounter == -1)
                                 {
                                     StopRetryTimer();
                                     return;
                                 }

                                 if (retryCounter == 10)
                                 {
                                     StopRetryTimer();

                                     RaiseError(this, "TIMEOUT", SeverityType.Error);
                                     Leave();
                                     return;
                                 }
                                 retryCounter++;
                                 RaiseDebugInfo(this, "tmrRetryCallback: " + retryCounter.ToString(), DebugInfoType.Informational);
                                 
                                 ResendLastBytes();
                             };
                             tmrRetry.Start();
                         }
                     }));
        }

        /// <summary>
        /// Runs on the dispatcher so it is ordered with StartRetryTimer's queued work. The timer is
        /// dropped so the next start builds a new one with a single Tick handler.
        /// </summary>
        private void StopRetryTimer()
        {
            Deployment.Current.Dispatcher.BeginInvoke(
                 new Action(
                     () =>
                     {
                         retryCounter = -1;

                         if (tmrRetry == null)
                         {
                             return;
                         }
                         tmrRetry.Stop();
                         tmrRetry = null;
                     }));
        }

        /// <summary>
        /// Empty messages are dropped; the error packet is sent without arming a retry run.
        /// </summary>
        public void SendError(IPEndPoint endPoint, String errorMessage)
        {
            if (Channel != null && !string.IsNullOrEmpty(errorMessage))
            {
                SendTo(endPoint, new UDP.UDPacket(UDP.eCommands.eError, errorMessage));
            }
        }

        /// <summary>
        /// A failure that escapes the channel makes the broadcaster leave the group, unless Leave
        /// is already running.
        /// </summary>
        public void Broadcast(UDP.UDPacket packet)
        {
            
            try
            {
                if (Channel != null && packet!=null)
                {
                    RaiseDebugInfo(this, "BROADCAST  : " + packet.ToString() , DebugInfoType.Informational);
                }

                if (Channel != null && packet!=null)
                {
                    lastSendData = DateTime.Now;
                    Channel.Send(packet.ByteArray);
                }

            }
            catch (Exception exp)
            {
                if (isLeaving)
                {
                    return;
                }

                base.RaiseError(this, "Broadcast", exp);

                this.Leave();
            }
        }

        /// <summary>
        /// Sends the stored packet to its recorded destination again; a eDirRequest packet is also
        /// multicast to the whole group.
        /// </summary>
        public void ResendLastBytes()
        {
            if (Channel != null && lastSentPacket!=null)
            {
                RaiseDebugInfo(this, "ResendLastBytes: " + lastSentPacket.ToString(), DebugInfoType.Informational);
            }

            if (Channel != null && lastSentPacket!=null)
            {
                Channel.SendTo(lastSentPacket.Source, lastSentPacket.ByteArray);

                if (lastSentPacket.CommandId == UDP.eCommands.eDirRequest)
                {
                    Channel.Send(lastSentPacket.ByteArray);
                }

            }
        }


        /// <summary>
        /// Called once for each new channel, from Join.
        /// </summary>
        private void RegisterEvents()
        {
            this.Channel.Joined += new EventHandler(Channel_Joined);
            this.Channel.BeforeClose += new EventHandler(Channel_BeforeClose);
            this.Channel.PacketReceived += new EventHandler<UdpPacketReceivedEventArgs>(Channel_PacketReceived);
        }

        private void UnregisterEvents()
        {
            if (Channel != null)
            {
                Channel.Joined -= new EventHandler(Channel_Joined);
                Channel.BeforeClose -= new EventHandler(Channel_BeforeClose);
                Channel.PacketReceived -= new EventHandler<UdpPacketReceivedEventArgs>(Channel_PacketReceived);
            }
        }

        private void Channel_BeforeClose(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Runs after the channel finishes its group join. It raises OnJoined(true), announces the
        /// machine name when one was given, then starts the keep-alive timer.
        /// </summary>
        private void Channel_Joined(object sender, EventArgs e)
        {
            base.RaiseDebugInfo(this, "joined", DebugInfoType.Informational);
            
            this.IsJoined = true;

            if (this.OnJoined != null)
            {
                this.OnJoined(this, new ValueEventArgs<bool>(true));
            }

            if (!string.IsNullOrEmpty(_machineName))
            {
                this.Broadcast(new UDP.UDPacket(UDP.eCommands.eWhoAmI, _machineName));
            }
            StartKeepAlive();
        }

        /// <summary>
        /// Datagram layout: a 4-byte command read with BitConverter, then parameters; WhoAmI and
        /// error packets carry a 4-byte length followed by that many UTF-8 bytes. e.Data is the
        /// channel's whole receive buffer, zero-filled past the datagram, so its length is the
        /// buffer size and not the datagram's.
        /// </summary>
        private void Channel_PacketReceived(object sender, UdpPacketReceivedEventArgs e)
        {
            try
            {
                // Anything shorter than a command holds nothing readable and is ignored.
                if (e.Data == null || e.Data.Length<sizeof(Int32))
	            {
                    return;
	            }

                lastReceivedData = DateTime.Now;
               

                byte[] ar = e.Data;
                int command = BitConverter.ToInt32(ar, 0);
                UDP.eCommands eCommand;

                try
                {
                    eCommand = (UDP.eCommands)command;
                }
                catch (Exception)
                {
                    this.RaiseError(this, "Invalid commandID: " + command.ToString(), SeverityType.Error);
                    return;
                }

                // Copied out because the channel reuses its receive array on its next receive.
                byte[] parameters = new byte[ar.Length-sizeof(Int32)];
                Buffer.BlockCopy(ar, 4, parameters, 0, parameters.Length);

                UDP.UDPacket packet = new UDP.UDPacket(eCommand, parameters);

                RaiseDebugInfo(this, "IN  " + e.Source.Address.ToString() + ": " + packet.ToString(),DebugInfoType.Informational);

                // Any command other than eNone or WhoAmI counts as an answer and ends the retry
                // run; WhoAmI is excluded because keep-alives send it at any time.
                if (eCommand!=UDP.eCommands.eNone && eCommand!=UDP.eCommands.eWhoAmI)
                {
                    StopRetryTimer();
                }

                switch (eCommand)
                {
                    
                    case UDP.eCommands.eKeepAlive:
                        #region OnKeepAlive
                        // Every byte from index 1 onward, including the zero padding after the
                        // datagram, must be zero; otherwise a warning is raised and handling
                        // stops.
                        for (int i = 1; i < e.Data.Length; i++)
			            {
                            if (e.Data[i]!=0)
                            {
                            	this.RaiseError(this, new Exception("Unexpected value in keepalive datagram"),SeverityType.Warning);
                                return;
                            }
			            } 
                        #endregion
                        break;
                    case UDP.eCommands.eWhoAmI:
                        #region OnWhoAmI

                        string machineName;
                        if (!TryReadLengthPrefixedString(ar, out machineName))
                        {
                            this.RaiseError(this, new Exception("Invalid length in WhoAmI datagram"), SeverityType.Warning);
                            return;
                        }
                        UDPeer peer = new UDPeer(e.Source, machineName);

                        // Peers are keyed by name, so a peer announcing again, even from a new
                        // endpoint, is not re-added and its stored endpoint is not updated.
                        if (this.Peers.FirstOrDefault(x => x.MachineName == peer.MachineName) == null)
                        {
                            this.Peers.Add(peer);

                            if (!string.IsNullOrEmpty(_machineName))
                            {
                                // The new peer gets a direct reply and the group gets a broadcast,
                                // so other members also hear this machine.
                                this.SendTo(e.Source, new UDP.UDPacket(UDP.eCommands.eWhoAmI, _machineName));
                                this.Broadcast(new UDP.UDPacket(UDP.eCommands.eWhoAmI, _machineName));
                            }
                            
                            if (this.NewPeer!=null)
                            {
                                this.NewPeer(this, new ValueEventArgs<UDPeer>(peer));
                            }

                        }

                        #endregion
                        break;
                    case UDP.eCommands.eError:
                        #region OnError
                        string errorMessage;
                        if (!TryReadLengthPrefixedString(ar, out errorMessage))
                        {
                            this.RaiseError(this, new Exception("Invalid length in error datagram"), SeverityType.Warning);
                            return;
                        }
                        this.RaiseError(this, "Error from " + e.Source.ToString(), errorMessage, SeverityType.Error);
                        #endregion
                        // Handed on too, so that the file transfer waiting for an answer is reset.
                        goto default;
                    default:

                        if (NewPacket!=null)
                        {
                            // Source is set just before raising NewPacket so subscribers can reply
                            // to the sender.
                            packet.Source = e.Source;
                            NewPacket(this, new ValueEventArgs<UDP.UDPacket>(packet));

                           
                        }
                        break;
                }

            }
            catch (Exception exp)
            {
                // A failure while handling is reported locally, and its message is sent back to
                // the sender as an error packet.
                this.RaiseError(this, "Channel_PacketReceived", exp);
                this.SendError(e.Source, exp.Message);
                
            }
        }

        /// <summary>
        /// Reads a UTF-8 string at offset 8 whose byte count is stored at offset 4. Example: with a
        /// 20-byte array, a length of 5 reads bytes 8 to 12, while a length of 13 exceeds the 12
        /// available bytes and fails. A negative length fails too.
        /// </summary>
        private static bool TryReadLengthPrefixedString(byte[] ar, out string value)
        {
            value = null;
            if (ar == null || ar.Length < 8)
            {
                return false;
            }
            int length = BitConverter.ToInt32(ar, 4);
            if (length < 0 || length > ar.Length - 8)
            {
                return false;
            }
            value = Encoding.UTF8.GetString(ar, 8, length);
            return true;
        }

        private DispatcherTimer tmrKeepAlive;

        /// <summary>
        /// Every 3 s while joined, broadcasts WhoAmI if nothing has been sent for more than a
        /// second, so peers keep hearing from this machine. The timer is created once, and later
        /// calls restart the same instance.
        /// </summary>
        private void StartKeepAlive()
        {
            if (tmrKeepAlive == null)
            {
                tmrKeepAlive = new DispatcherTimer();
                tmrKeepAlive.Interval = new TimeSpan(0, 0, 3);
                tmrKeepAlive.Tick += (s, args) =>
                    {
                        if (this.Channel != null && this.IsJoined)
                        {
                            double ms = DateTime.Now.Subtract(this.lastSendData).TotalMilliseconds;

                            if (ms>1000)
                            {
                                this.Broadcast(new UDP.UDPacket(UDP.eCommands.eWhoAmI, _machineName));
                            }
                        }
                    };
            }
            tmrKeepAlive.Start();
        }

        /// <summary>
        /// Stops the timer but keeps it, so a later join restarts the same instance.
        /// </summary>
        private void StopKeepAlive()
        {
            if (tmrKeepAlive != null)
            {
                tmrKeepAlive.Stop();
            }
        }

        /// <summary>
        /// Leaves first, which closes the channel, then stops the timers and clears the peer list
        /// before the base cleanup.
        /// </summary>
        protected override void DisposeBaseManagedResource()
        {
            this.Leave();

            this.UnregisterEvents();

            StopRetryTimer();
            
            this.StopKeepAlive();

            this.Peers.Clear();

            base.DisposeBaseManagedResource();
        }
    }
}
