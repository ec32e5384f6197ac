// Stand-in for Silverlight's UdpAnySourceMulticastClient: real UDP on this machine only. A socket bound to the
// group's port (address reuse on) joins the group on the loopback interface; a second socket on its own ephemeral
// 127.0.0.1 port sends (multicast interface 127.0.0.1, loopback on) and takes the unicast replies. Receiving
// returns datagrams from both; with MulticastLoopback false those from its own sending endpoint are dropped.
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace System.Net.Sockets
{
    public class UdpAnySourceMulticastClient : IDisposable
    {
        private readonly IPAddress _group;
        private readonly int _port;
        private Socket _groupSocket, _sendSocket;
        private readonly BlockingCollection<Tuple<byte[], IPEndPoint>> _received = new BlockingCollection<Tuple<byte[], IPEndPoint>>();
        private readonly CancellationTokenSource _cancel = new CancellationTokenSource();
        private IPEndPoint _own;

        public UdpAnySourceMulticastClient(IPAddress groupAddress, int localPort)
        {
            _group = groupAddress;
            _port = localPort;
        }

        public bool MulticastLoopback { get; set; }
        /// <summary>
        /// ReceiveBufferSize and SendBufferSize are stored but never applied to either socket here,
        /// whereas Silverlight's client uses them to size its socket buffers.
        /// </summary>
        public int ReceiveBufferSize { get; set; }
        public int SendBufferSize { get; set; }

        public IAsyncResult BeginJoinGroup(AsyncCallback callback, object state)
        {
            return Run(() =>
            {
                _groupSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _groupSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                _groupSocket.Bind(new IPEndPoint(IPAddress.Any, _port));
                _groupSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_group, IPAddress.Loopback));
                _sendSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                _sendSocket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
                _sendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, IPAddress.Loopback.GetAddressBytes());
                _sendSocket.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
                _own = (IPEndPoint)_sendSocket.LocalEndPoint;
                Listen(_groupSocket);
                Listen(_sendSocket);
                return 0;
            }, callback, state);
        }

        public void EndJoinGroup(IAsyncResult result) { End(result); }

        public IAsyncResult BeginSendToGroup(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return Run(() => _sendSocket.SendTo(buffer, offset, count, SocketFlags.None, new IPEndPoint(_group, _port)), callback, state);
        }

        public void EndSendToGroup(IAsyncResult result) { End(result); }

        public IAsyncResult BeginSendTo(byte[] buffer, int offset, int count, IPEndPoint remoteEndPoint, AsyncCallback callback, object state)
        {
            return Run(() => _sendSocket.SendTo(buffer, offset, count, SocketFlags.None, remoteEndPoint), callback, state);
        }

        public void EndSendTo(IAsyncResult result) { End(result); }

        public IAsyncResult BeginReceiveFromGroup(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            return Run(() =>
            {
                var d = _received.Take(_cancel.Token);
                int n = Math.Min(count, d.Item1.Length);
                Buffer.BlockCopy(d.Item1, 0, buffer, offset, n);
                return Tuple.Create(n, d.Item2);
            }, callback, state);
        }

        public int EndReceiveFromGroup(IAsyncResult result, out IPEndPoint source)
        {
            var r = (Tuple<int, IPEndPoint>)End(result);
            source = r.Item2;
            return r.Item1;
        }

        private void Listen(Socket socket)
        {
            new Thread(() =>
            {
                var buffer = new byte[65536];
                try
                {
                    while (!_cancel.IsCancellationRequested)
                    {
                        EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                        int n = socket.ReceiveFrom(buffer, ref from);
                        var src = (IPEndPoint)from;
                        if (!MulticastLoopback && src.Equals(_own)) continue;
                        var data = new byte[n];
                        Buffer.BlockCopy(buffer, 0, data, 0, n);
                        _received.Add(Tuple.Create(data, src));
                    }
                }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }) { IsBackground = true, Name = "UDP" }.Start();
        }

        private static IAsyncResult Run<T>(Func<T> work, AsyncCallback callback, object state)
        {
            var tcs = new TaskCompletionSource<object>(state);
            Task.Run(() =>
            {
                try { tcs.SetResult(work()); }
                catch (OperationCanceledException) { tcs.SetException(new InvalidOperationException("The client was disposed")); }
                catch (Exception e) { tcs.SetException(e); }
                if (callback != null) callback(tcs.Task);
            });
            return tcs.Task;
        }

        private static object End(IAsyncResult result)
        {
            try { return ((Task<object>)result).Result; }
            catch (AggregateException e) { throw e.InnerException; }
        }

        public void Dispose()
        {
            _cancel.Cancel();
            if (_groupSocket != null) _groupSocket.Dispose();
            if (_sendSocket != null) _sendSocket.Dispose();
        }
    }
}
