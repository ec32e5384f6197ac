using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using SecurityToolkit;
using SecurityToolkit.UDP;
using Xunit;

namespace UltimateRecorder.Tests
{
    public class SyncTests
    {
        private static readonly IPAddress Group = IPAddress.Parse("224.0.1.11");

        /// <summary>
        /// Takes items until one matches or the deadline passes, discarding non-matching ones. The
        /// remaining time is recomputed on each pass and clamped at zero so TryTake never gets a
        /// negative timeout, and a TimeoutException is thrown when nothing matches.
        /// </summary>
        private static T Next<T>(BlockingCollection<T> q, int seconds = 5, Func<T, bool> match = null)
        {
            T item;
            var until = DateTime.Now.AddSeconds(seconds);
            while (q.TryTake(out item, Math.Max(0, (int)(until - DateTime.Now).TotalMilliseconds)))
                if (match == null || match(item)) return item;
            throw new TimeoutException("nothing in " + seconds + " s");
        }

        /// <summary>A plain socket on 127.0.0.1 that multicasts on the loopback interface only.</summary>
        private static Socket RawPeer()
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            s.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // Setting the multicast interface to loopback sends its group datagrams out on
            // loopback, where the listeners joined.
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
            // The 5 s timeout makes a missing reply throw SocketException instead of hanging.
            s.ReceiveTimeout = 5000;
            return s;
        }

        /// <summary>A socket that takes the group's datagrams on the loopback interface, as any peer does.</summary>
        private static Socket GroupListener(int port)
        {
            var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            // ReuseAddress lets this socket share the port with the broadcaster bound to the same
            // port.
            s.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            s.Bind(new IPEndPoint(IPAddress.Any, port));
            s.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(Group, IPAddress.Loopback));
            return s;
        }

        /// <summary>Waits for the datagram on s, skipping others; false when ms pass with nothing.</summary>
        private static bool Awaits(Socket s, byte[] datagram, int ms)
        {
            IPEndPoint from;
            s.ReceiveTimeout = ms;
            try
            {
                // Skips unrelated datagrams. Each receive waits up to ms, so steady traffic of
                // other datagrams can extend the total wait, and a timeout's SocketException
                // becomes false.
                while (!Receive(s, out from).SequenceEqual(datagram)) { }
                return true;
            }
            catch (SocketException) { return false; }
        }

        private static byte[] Receive(Socket s, out IPEndPoint from)
        {
            // 65536 bytes holds any UDP datagram, and only the n bytes received are returned.
            var buffer = new byte[65536];
            EndPoint ep = new IPEndPoint(IPAddress.Any, 0);
            int n = s.ReceiveFrom(buffer, ref ep);
            from = (IPEndPoint)ep;
            return buffer.Take(n).ToArray();
        }

        /// <summary>
        /// A PC-side UDPFileBroadcaster whose events become strings in Events. Phone is set from
        /// each new peer whose machine name contains "WP7", and Dir holds the latest listing.
        /// </summary>
        private class Pc
        {
            public readonly UDPFileBroadcaster B;
            public readonly BlockingCollection<string> Events = new BlockingCollection<string>();
            public IPEndPoint Phone;
            public System.Collections.Generic.List<Track> Dir;

            public Pc(int port = 54330, int size = 16384)
            {
                B = new UDPFileBroadcaster(size, "224.0.1.11", port);
                B.Started += (s, e) => Events.Add("started " + e.Value);
                B.NewPeer += (s, e) => { if (e.Value.MachineName.Contains("WP7")) Phone = e.Value.IpEndPoint; };
                B.DirResponse += (s, e) => { Dir = e.Value; Events.Add("dir"); };
                B.DownloadStart += (s, e) => Events.Add("start " + e.Value.FileName + " " + e.Value.FileSize);
                B.Progress += (s, e) => Events.Add("progress " + e.Value);
                B.OnErrorMessage += (s, e) => Events.Add("error " + e.Message);
                B.Start();
                // Blocks until the broadcaster reports it started, so a test can send right away.
                Next(Events, 5, x => x == "started True");
            }
        }

        [Fact]
        public void SyncPageServesSavedRecordingsToAPcPeerUntilItIsLeft()
        {
            PhoneApp.Start();
            var rnd = new Random(7);
            // The names end in _3 and _4 so the listing can be checked for those durations, and
            // the GUID prefix keeps them unique.
            var files = new[] { 3, 4 }.Select(sec => Guid.NewGuid() + "20260101120000_" + sec + ".wav").ToArray();
            // Both sizes exceed one 16384-byte chunk, so each download yields more than one
            // progress event.
            var data = files.ToDictionary(name => name, name => new byte[name.EndsWith("_3.wav") ? 40000 : 17000]);
            // Files are written directly into the saved folder that the sync page shares.
            using (var store = IsolatedStorageFile.GetUserStoreForApplication())
            {
                store.CreateDirectory("saved");
                foreach (var name in files)
                {
                    rnd.NextBytes(data[name]);
                    using (var f = store.CreateFile("saved/" + name)) f.Write(data[name], 0, data[name].Length);
                }
            }
            PhoneApp.Do("tap recordings");
            Assert.Contains("Sharing 2 files", PhoneApp.Do("tap sync"));

            var pc = new Pc();
            try
            {
                Assert.Contains("Waiting for a PC on Wi-Fi", PhoneApp.Do("screen"));
                // The phone must send its directory listing to the PC within 10 s.
                Next(pc.Events, 10, x => x == "dir");
                Assert.Equal(files.OrderBy(x => x), pc.Dir.Select(t => t.FileName).OrderBy(x => x));
                foreach (var name in files)
                {
                    var track = pc.Dir.Single(t => t.FileName == name);
                    Assert.Equal(name.EndsWith("_3.wav") ? 3 : 4, track.Duration_sec);
                    var ms = new MemoryStream();
                    pc.B.SendFileDownloadRequest(pc.Phone, track, ms);
                    // Repeated listings are skipped, so the next event must be the download start
                    // with the stored size.
                    Assert.Equal("start " + name + " " + data[name].Length, Next(pc.Events, 5, x => !x.StartsWith("dir")));
                    // Collects up to five events and stops at "progress 0", the reset after the
                    // transfer; the event before it must be 100.
                    var progress = Enumerable.Range(0, 5).Select(i => Next(pc.Events)).TakeWhile(x => x != "progress 0").ToList();
                    Assert.Equal("progress 100", progress.Last());
                    Assert.True(progress.Count > 1, string.Join(", ", progress));
                    Assert.Equal(data[name], ms.ToArray());
                }
                var screen = PhoneApp.Do("screen");
                Assert.Contains("Peers: SL4-CLIENT", screen);
                // FileNameWDuration is built the same way the phone shows a sent file.
                Assert.Contains("Sent " + new Track(files[1], DateTimeOffset.Now, 0, 4).FileNameWDuration, screen);

                // An unknown file: the phone shows the error, the PC gets it and its transfer is reset.
                pc.B.SendFileDownloadRequest(pc.Phone, new Track("nope.wav", DateTimeOffset.Now, 0), new MemoryStream());
                Assert.Contains("Invalid file", Next(pc.Events, 5, x => x.StartsWith("error") && x.Contains("Error from phone")));
                Assert.False(pc.B.IsTransferringFile);
                Assert.Contains("Invalid file (red)", PhoneApp.Do("screen"));

                // The page left, the phone is gone: ten resends 3 s apart, then TIMEOUT and the PC leaves.
                Assert.StartsWith("== RecordingsPage", PhoneApp.Do("back"));
                // The wait must outlast the thirty seconds the resends take.
                pc.B.SendDirRequest(pc.Phone);
                Assert.Equal("error TIMEOUT", Next(pc.Events, 40, x => x.StartsWith("error") || x == "dir"));
                // After the timeout the broadcaster reports that it stopped.
                Assert.Equal("started False", Next(pc.Events));
            }
            finally { pc.B.Stop(); }
        }

        [Fact]
        public void PcTransferAsksForAChunkOutOfTurnAgainAndAbortResetsIt()
        {
            var pc = new Pc(54341);
            using (var phone = RawPeer())
            {
                try
                {
                    IPEndPoint pcEnd;
                    // The raw socket plays the phone. The PC's request arrives unicast at its
                    // endpoint, and pcEnd records where to reply.
                    pc.B.SendFileDownloadRequest((IPEndPoint)phone.LocalEndPoint, new Track("a_1.wav", DateTimeOffset.Now, 0), new MemoryStream());
                    Assert.Equal(new UDPacket(eCommands.eFileDownloadRequest, "a_1.wav").ByteArray, Receive(phone, out pcEnd));
                    // A file size of 20000 makes one 16000-byte chunk 80 percent.
                    phone.SendTo(new UDPacket(eCommands.eFileDownloadResponse, 20000, "a_1.wav").ByteArray, pcEnd);
                    Assert.Equal("start a_1.wav 20000", Next(pc.Events));
                    var ask1 = new UDPacket(eCommands.eFileChunkRequest, 1).ByteArray;
                    Assert.Equal(ask1, Receive(phone, out pcEnd));

                    // Chunk 3 arrives while chunk 1 is awaited; the PC ignores it and asks for
                    // chunk 1 again.
                    phone.SendTo(new UDPacket(eCommands.eFileChunkResponse, 3, new byte[100]).ByteArray, pcEnd);
                    Assert.Equal(ask1, Receive(phone, out pcEnd));
                    phone.SendTo(new UDPacket(eCommands.eFileChunkResponse, 1, new byte[16000]).ByteArray, pcEnd);
                    Assert.Equal("progress 80", Next(pc.Events));
                    Assert.Equal(new UDPacket(eCommands.eFileChunkRequest, 2).ByteArray, Receive(phone, out pcEnd));

                    // An abort from the phone resets progress to 0 and ends the transfer.
                    phone.SendTo(new UDPacket(eCommands.eAbort).ByteArray, pcEnd);
                    Assert.Equal("progress 0", Next(pc.Events));
                    Assert.False(pc.B.IsTransferringFile);
                }
                finally { pc.B.Stop(); }
            }
        }

        [Fact]
        public void AListingOfManyMultibyteNamesIsCutToWholeLinesThatFitThePcsBuffer()
        {
            // Each € takes 3 UTF-8 bytes, so each name is at least 36 bytes, over 1400 in all,
            // which cannot fit a 1024-byte buffer.
            var names = Enumerable.Range(0, 40).Select(i => "€€€€€€€€€€_" + i + ".wav").ToList();
            // The phone side is the same class started with a track list, and both ends use 1024
            // bytes.
            var phone = new UDPFileBroadcaster(1024, "224.0.1.11", 54345);
            phone.Start(names.Select(n => new Track(n, DateTimeOffset.Now, 1000, 1)).ToList());
            var pc = new Pc(54345, 1024);
            try
            {
                Next(pc.Events, 10, x => x == "dir");
                Assert.NotEmpty(pc.Dir);
                // The PC must get a leading run of the names in order, each one whole.
                Assert.Equal(names.Take(pc.Dir.Count), pc.Dir.Select(t => t.FileName));
            }
            finally { pc.B.Stop(); phone.Stop(); }
        }

        [Fact]
        public void AChannelJoinsWhenOpenedAgainAfterAClosedQueuedJoinOrAClose_AndStopsReceivingOnEachClose()
        {
            var ch = new UdpAnySourceMulticastChannel(Group, 54346);
            var events = new BlockingCollection<string>();
            ch.Joined += (s, e) => events.Add("joined");
            ch.PacketReceived += (s, e) => events.Add(Encoding.UTF8.GetString(e.Data).TrimEnd('\0'));
            var ui = System.Windows.Deployment.Current.Dispatcher;
            var group = new IPEndPoint(Group, 54346);
            using (var peer = RawPeer())
            {
                try
                {
                    // Closed before its queued join runs, then opened again.
                    ui.BeginInvoke(() => { ch.Open(); ch.Close(); ui.BeginInvoke(ch.Open); });
                    Assert.Equal("joined", Next(events));
                    // Closed and opened again, as after a failed send, it receives; closed again, it stops.
                    ch.Close();
                    ch.Open();
                    Assert.Equal("joined", Next(events));
                    peer.SendTo(Encoding.UTF8.GetBytes("hi"), group);
                    Assert.Equal("hi", Next(events));
                    ch.Close();
                    peer.SendTo(Encoding.UTF8.GetBytes("hi"), group);
                    // No packet may arrive within a second of the close.
                    Assert.False(events.TryTake(out _, 1000));
                }
                finally { ch.Close(); }
            }
        }

        [Fact]
        public void UDPacketLayouts()
        {
            // Each packet starts with the command as a 4-byte integer in machine byte order.
            // String fields and chunk data carry their byte length before them, and custom data
            // does not; for example, eWhoAmI "é" is 1, then 2, then the two UTF-8 bytes.
            Func<int, byte[]> i4 = BitConverter.GetBytes;
            Func<byte[][], byte[]> cat = parts => parts.SelectMany(x => x).ToArray();
            var e = Encoding.UTF8.GetBytes("é");
            Assert.Equal(i4(998), new UDPacket(eCommands.eAbort).ByteArray);
            Assert.Equal(cat(new[] { i4(112), i4(7) }), new UDPacket(eCommands.eFileChunkRequest, 7).ByteArray);
            Assert.Equal(cat(new[] { i4(1), i4(2), e }), new UDPacket(eCommands.eWhoAmI, "é").ByteArray);
            Assert.Equal(cat(new[] { i4(111), i4(5), i4(2), e }), new UDPacket(eCommands.eFileDownloadResponse, 5, "é").ByteArray);
            Assert.Equal(cat(new[] { i4(997), new byte[] { 9, 8 } }), new UDPacket(eCommands.eCustomData, new byte[] { 9, 8 }).ByteArray);
            var chunk = new UDPacket(eCommands.eFileChunkResponse, 4, new byte[] { 9, 8 });
            Assert.Equal(cat(new[] { i4(113), i4(4), i4(2), new byte[] { 9, 8 } }), chunk.ByteArray);
            // Body is everything after the command id.
            Assert.Equal(cat(new[] { i4(4), i4(2), new byte[] { 9, 8 } }), chunk.Body);

            chunk.Source = new IPEndPoint(IPAddress.Loopback, 1);
            // The clone copies the bytes and the command id but not Source.
            var clone = chunk.Clone();
            Assert.Equal(chunk.ByteArray, clone.ByteArray);
            Assert.Equal(eCommands.eFileChunkResponse, clone.CommandId);
            Assert.Null(clone.Source);

            // ToString gives the command name and its payload in brackets.
            Assert.Equal("eWhoAmI[é]", new UDPacket(eCommands.eWhoAmI, "é").ToString());
            Assert.Equal("eError[Invalid file]", new UDPacket(eCommands.eError, "Invalid file").ToString());
            Assert.Equal("eFileChunkRequest[7]", new UDPacket(eCommands.eFileChunkRequest, 7).ToString());
            Assert.Equal("eAbort[]", new UDPacket(eCommands.eAbort).ToString());
        }

        [Fact]
        public void WhoAmIAddsAPeerOnceByNameAndAnswersOnlyANewOne_KeepAliveWithANonzeroByteIsRejected_IdleAnnounces_RejoinsAfterALeaveThatKeepsTheChannel()
        {
            var b = new UDPBroadcaster(1024, "224.0.1.11", 54342);
            var whoAmIA = new UDPacket(eCommands.eWhoAmI, "PC-A").ByteArray;
            var events = new BlockingCollection<string>();
            b.OnJoined += (s, e) => events.Add("joined " + e.Value);
            b.NewPeer += (s, e) => events.Add("peer " + e.Value.MachineName + " " + e.Value.IpEndPoint.Port);
            b.OnErrorMessage += (s, e) => events.Add("error " + e.Message);
            using (var group54342 = GroupListener(54342))
            using (var x1 = RawPeer())
            using (var x2 = RawPeer())
            {
                b.Join("PC-A");
                Next(events, 5, x => x == "joined True");
                try
                {
                    // Joining announces a WhoAmI to the group, which the listener sees.
                    Assert.True(Awaits(group54342, whoAmIA, 1000)); // announced on joining
                    var group = new IPEndPoint(Group, 54342);
                    var whoAmIX = new UDPacket(eCommands.eWhoAmI, "X").ByteArray;
                    IPEndPoint from;
                    x1.SendTo(whoAmIX, group);
                    // The first WhoAmI from X adds a peer with the sender's port and is answered
                    // both directly and to the group.
                    Assert.Equal("peer X " + ((IPEndPoint)x1.LocalEndPoint).Port, Next(events));
                    Assert.Equal(whoAmIA, Receive(x1, out from));
                    Assert.True(Awaits(group54342, whoAmIA, 1000)); // and to the group, for a new peer

                    x1.ReceiveTimeout = x2.ReceiveTimeout = 700;
                    // Repeats of a known name, whether from x1 or from the new endpoint x2, get no
                    // answer, and Peers keeps only x1.
                    x1.SendTo(whoAmIX, group);
                    x2.SendTo(whoAmIX, group);
                    Assert.Throws<SocketException>(() => Receive(x1, out from));
                    Assert.Throws<SocketException>(() => Receive(x2, out from));
                    Assert.Equal(((IPEndPoint)x1.LocalEndPoint).Port, Assert.Single(b.Peers).IpEndPoint.Port);

                    // An 8-byte zero datagram is expected to pass silently, while a 6-byte one
                    // with a nonzero byte reports exactly one error.
                    x1.SendTo(new byte[8], group);
                    x1.SendTo(new byte[] { 0, 0, 0, 0, 0, 1 }, group);
                    Assert.Contains("Unexpected value in keepalive datagram", Next(events));
                    Assert.Empty(events);

                    // Idle for a second, it announces itself again on the 3-second tick.
                    while (Awaits(group54342, whoAmIA, 100)) { }
                    // 3.5 s covers the next 3-second tick.
                    Assert.True(Awaits(group54342, whoAmIA, 3500));

                    // Leave(false) keeps the channel. Joining again must succeed and treat X as a
                    // new peer.
                    b.Leave(false);
                    b.Join("PC-A");
                    Assert.Equal("joined True", Next(events));
                    x1.SendTo(whoAmIX, group);
                    Assert.Equal("peer X " + ((IPEndPoint)x1.LocalEndPoint).Port, Next(events));
                }
                finally { b.Leave(); }
            }
        }
    }
}
