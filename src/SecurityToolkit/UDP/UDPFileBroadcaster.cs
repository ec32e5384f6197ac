/*
 * Runs a pull-based file transfer over a UDP group with two roles: a side started with a track
 * list serves a tab-separated directory and file chunks read from isolated storage, while a side
 * started without one requests the directory from a new peer and writes received chunks into a
 * caller-supplied stream. Every incoming packet goes through broadcasterFile_NewPacket, which
 * dispatches on the command id. Both roles share the transfer state curTrack, file, curChunkNum
 * and lastChunk, which ResetTransfer clears. A download needs SendFileDownloadRequest first, so
 * the track and stream are set before the response arrives; chunks are then pulled one at a time,
 * numbered from 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using Venetasoft.WP7;

namespace SecurityToolkit.UDP
{
    public class UDPFileBroadcaster : Venetasoft.WP7.Base
    {
        /// <summary>
        /// Created in the constructor and never replaced, so every send and join goes through this
        /// one instance.
        /// </summary>
        private UDPBroadcaster _broadcaster;

        private string _ip = string.Empty;
        private int _port;
        /// <summary>
        /// Set by Start on the serving side; on the requesting side it stays null until a directory
        /// response replaces it. Being null is what lets a new WP7 peer trigger a directory
        /// request.
        /// </summary>
        private List<Track> _tracks;

        private IsolatedStorageFile myIsolatedStorage;
        /// <summary>
        /// Open stream of the current transfer, read on the serving side and written on the
        /// receiving side; non-null is what IsTransferringFile reports.
        /// </summary>
        private Stream file;
        /// <summary>
        /// On the serving side, the number of the last chunk read; on the receiving side, the chunk
        /// being awaited. 0 means no chunk yet.
        /// </summary>
        private int curChunkNum;
        /// <summary>
        /// Kept so that a repeated request for the same chunk number resends the same bytes without
        /// rereading the stream.
        /// </summary>
        private byte[] lastChunk;
        private Track curTrack;

        #region Event Handlers

        public event EventHandler<ValueEventArgs<bool>> Started;

        public event EventHandler<ValueEventArgs<UDPeer>> NewPeer;

        public event EventHandler<ValueEventArgs<List<Track>>> DirResponse;

        public event EventHandler<ValueEventArgs<Track>> DownloadStart;

        public event EventHandler<ValueEventArgs<int>> Progress;

        #endregion Event Handlers

        #region Properties

        public bool IsStarted { get { return _broadcaster != null && _broadcaster.IsJoined; } }

        public bool IsTransferringFile { get { return file != null; } }

        public List<UDPeer> Peers
        {
            get
            {
                if (_broadcaster == null) return new List<UDPeer>();
                return _broadcaster.Peers;
            }
        }

        #endregion Properties

        #region Constructor

        /// <summary>
        /// The group sender's events are wired here, so they are in place before Start joins the
        /// group.
        /// </summary>
        public UDPFileBroadcaster(int maxMessageSize = 16384, string groupAddress = "224.0.1.11", int groupPort = 54330)
        {
            _broadcaster = new UDPBroadcaster(maxMessageSize, groupAddress, groupPort);
            _broadcaster.OnDebugInfo += new EventHandler<DebugInfoEventArgs>(broadcaster_OnDebugInfo);
            _broadcaster.OnErrorMessage += new EventHandler<ErrorEventArgs>(broadcaster_OnErrorMessage);
            _broadcaster.OnJoined += new EventHandler<ValueEventArgs<bool>>(broadcasterFile_OnJoined);
            _broadcaster.NewPeer += new EventHandler<ValueEventArgs<UDPeer>>(broadcaster_NewPeer);
            _broadcaster.NewPacket += new EventHandler<ValueEventArgs<UDPacket>>(broadcasterFile_NewPacket);
        }

        #endregion Constructor

        #region Methods

        /// <summary>
        /// Whether files is given picks the role. With a list, this side serves it and joins as
        /// WP7-SERVER by default. Without one, the track list is cleared and it joins as
        /// SL4-CLIENT. The server default matters because broadcaster_NewPeer only requests a
        /// directory from peers whose name contains WP7.
        /// </summary>
        public void Start(List<Track> files = null, string machineName = "")
        {
            RaiseDebugInfo(this, "Start()", DebugInfoType.Important, LayerType.UDP);

            if (files != null)
            {
                _tracks = files;
                _broadcaster.Join(string.IsNullOrEmpty(machineName) ? "WP7-SERVER" : machineName);
            }
            else
            {
                _tracks = null;
                _broadcaster.Join(string.IsNullOrEmpty(machineName) ? "SL4-CLIENT" : machineName);
            }
        }

        /// <summary>
        /// ResetTransfer already closes the stream and reports progress 0. The later close only
        /// acts if ResetTransfer threw before clearing file. Dropping the store makes the next
        /// download request reopen it.
        /// </summary>
        public void Stop()
        {
            RaiseDebugInfo(this, "Stop()", DebugInfoType.Important, LayerType.UDP);

            ResetTransfer();

            if (_broadcaster != null) _broadcaster.Leave(true);

            if (file != null) { file.Close(); file = null; }

            myIsolatedStorage = null;
        }

        protected override void DisposeBaseManagedResource()
        {
            Stop();
        }

        /// <summary>
        /// Clears the chunk counter, cached chunk and track, and closes any open stream. Progress 0
        /// is reported only when a stream was open. Exceptions go to RaiseError instead of
        /// propagating, so the packet handler carries on.
        /// </summary>
        private void ResetTransfer()
        {
            try
            {
                curChunkNum = 0;
                lastChunk = null;
                curTrack = null;

                if (file != null)
                {
                    file.Close(); file = null;
                    if (Progress != null) Progress(this, new ValueEventArgs<int>(0));
                }
            }
            catch (Exception ex)
            {
                RaiseError(this, "ResetTransfer", ex, SeverityType.Normal, LayerType.UDP);
            }
        }

        #endregion Methods

        #region Event Handlers

        private void broadcaster_OnErrorMessage(object sender, ErrorEventArgs e)
        {
            RaiseError(sender, e);
        }

        private void broadcaster_OnDebugInfo(object sender, DebugInfoEventArgs e)
        {
            RaiseDebugInfo(sender, e);
        }

        /// <summary>
        /// e.Value is true on join and false on leave; both are forwarded unchanged as Started.
        /// </summary>
        private void broadcasterFile_OnJoined(object sender, ValueEventArgs<bool> e)
        {
            if (e.Value) RaiseDebugInfo(this, "broadcasterFile_OnJoined: " + _ip + ", " + _port, DebugInfoType.Important, LayerType.UDP);
            else RaiseDebugInfo(this, "broadcasterFile_OnLeave", DebugInfoType.Important, LayerType.UDP);

            if (Started != null) Started(this, e);
        }

        private void broadcaster_NewPeer(object sender, ValueEventArgs<UDPeer> e)
        {
            if (NewPeer != null) NewPeer(sender, e);

            // Only a side with no track list asks for a listing, and only when the new peer's name
            // contains WP7. The request goes to the first entry of the peer list and is also
            // broadcast.
            if (_tracks == null && e.Value.MachineName.Contains("WP7"))
            {
                SendDirRequest(_broadcaster.Peers[0].IpEndPoint);
            }
        }

        /// <summary>
        /// Payload fields are read from ByteArray at fixed offsets starting at 4. Any exception
        /// here, including parse failures or a missing track list, is sent back to the packet's
        /// source as an eError packet.
        /// </summary>
        private void broadcasterFile_NewPacket(object sender, ValueEventArgs<UDPacket> e)
        {
            try
            {
                byte[] data = e.Value.ByteArray;
                eCommands cmd = e.Value.CommandId;

                RaiseDebugInfo(this, "broadcasterFile_NewData: " + cmd.ToString(), DebugInfoType.Important, LayerType.UDP);

                switch (cmd)
                {
                    // The peer cancelled, so local transfer state is dropped without a reply.
                    case eCommands.eAbort:
                        ResetTransfer();
                        break;

                    //
                    // Directory Listing
                    //
                    case eCommands.eDirRequest:
                        // Each track becomes name, invariant-culture date, size and duration
                        // joined by tabs and ended by \r.
                        string str = string.Empty;
                        string part = string.Empty;

                        if (_tracks != null)
                        {
                            foreach (var track in _tracks)
                            {
                                part = track.FileName + "\t" +
                                    track._date.ToString(System.Globalization.DateTimeFormatInfo.InvariantInfo) + "\t" +
                                    track.FileSize + "\t" +
                                    track.Duration_sec + "\r";

                                // Tracks stop being added once the UTF-8 size would pass
                                // BufferSize minus 8, the header that the response parser skips.
                                // For example, a BufferSize of 16384 allows 16376 bytes, and later
                                // tracks are left out.
                                if (System.Text.Encoding.UTF8.GetByteCount(str + part) > _broadcaster.BufferSize - 8) break;

                                str += part;
                            }
                        }

                        // An empty string is still sent when there is no list, and the receiver
                        // reports it as an empty directory.
                        SendDirResponse(e.Value.Source, str);
                        break;

                    case eCommands.eDirResponse:
                        // Text length is read at offset 4, and the UTF-8 text starts at offset 8.
                        int sLen = BitConverter.ToInt32(data, 4);
                        var str2 = System.Text.Encoding.UTF8.GetString(data, 8, sLen);
                        // Replacing the list also makes this side count as having one, so later
                        // WP7 peers no longer trigger requests.
                        _tracks = new List<Track>();
                        if (string.IsNullOrEmpty(str2)) { if (DirResponse != null) DirResponse(this, new ValueEventArgs<List<Track>>(_tracks)); return; }

                        var lines = str2.Split(new char[] { '\r' });

                        foreach (var item in lines.Where(x => !string.IsNullOrEmpty(x)))
                        {
                            var cols = item.Split(new char[] { '\t' });
                            // Lines without exactly four columns are skipped. A bad date or number
                            // throws, which sends an error reply and skips the DirResponse event.
                            if (cols.Length == 4)
                            {
                                var date = DateTimeOffset.Parse(cols[1], System.Globalization.DateTimeFormatInfo.InvariantInfo);
                                _tracks.Add(new Track(cols[0], date, long.Parse(cols[2]), int.Parse(cols[3])));
                            }
                        }

                        if (DirResponse != null) DirResponse(this, new ValueEventArgs<List<Track>>(_tracks));

                        break;

                    //
                    // File Download
                    //
                    case eCommands.eFileDownloadRequest:

                        // Name length is at offset 4, and the name starts at offset 8.
                        int len = BitConverter.ToInt32(data, 4);
                        var filename = System.Text.Encoding.UTF8.GetString(data, 8, len);

                        // Serving needs a track list; the exception becomes an error reply to the
                        // requester.
                        if (_tracks == null) throw new Exception("_tracks is null");
                        // A new request abandons any transfer already open.
                        if (file != null) ResetTransfer();

                        // Matched by exact file name; among duplicates, the first wins.
                        curTrack = _tracks.FirstOrDefault(x => x.FileName == filename);

                        if (curTrack == null)
                        {
                            SendError(e.Value.Source, "Invalid file", false);
                            return;
                        }

                        // Opened on first use and kept until Stop.
                        if (myIsolatedStorage == null) { myIsolatedStorage = IsolatedStorageFile.GetUserStoreForApplication(); }

                        if (!myIsolatedStorage.FileExists(curTrack.FilePath))
                        {
                            SendError(e.Value.Source, "File not found", false);
                            return;
                        }

                        // Stays open across chunk requests until the last chunk is sent or the
                        // transfer is reset.
                        file = new IsolatedStorageFileStream(curTrack.FilePath, FileMode.Open, FileAccess.Read, myIsolatedStorage);

                        if (DownloadStart != null) DownloadStart(this, new ValueEventArgs<Track>(curTrack));

                        // Reset so that the only acceptable next request is chunk 1.
                        curChunkNum = 0;

                        SendFileDownloadResponse(e.Value.Source, curTrack);

                        break;

                    case eCommands.eFileDownloadResponse:
                        // Size is at offset 4 and name length at offset 8, with the name starting
                        // at offset 12.
                        var fileSize = BitConverter.ToInt32(data, 4);
                        var nameLen = BitConverter.ToInt32(data, 8);
                        var name = System.Text.Encoding.UTF8.GetString(data, 12, nameLen);

                        // Only a response naming the track requested through
                        // SendFileDownloadRequest is accepted.
                        if (curTrack == null || curTrack.FileName != name)
                        {
                            RaiseError(this, "Invalid file.", SeverityType.Normal, LayerType.UDP);
                            return;
                        }

                        if (file == null)
                        {
                            RaiseError(this, "Stream not set!", SeverityType.Normal, LayerType.UDP);
                            return;
                        }

                        // The announced size replaces the local value and drives both progress and
                        // end detection.
                        curTrack.FileSize = fileSize;

                        if (DownloadStart != null) DownloadStart(this, new ValueEventArgs<Track>(curTrack));

                        curChunkNum = 1;

                        SendFileChunkRequest(e.Value.Source, curChunkNum);

                        break;

                    case eCommands.eFileChunkRequest:
                        // The requested number decides the action. The current number resends the
                        // cached chunk. The next number reads a fresh chunk. Any other number
                        // sends an error and ends the transfer.
                        int newChunkNum = BitConverter.ToInt32(data, 4);

                        if (newChunkNum == curChunkNum)
                        {
                            SendFileChunkResponse(e.Value.Source, newChunkNum, lastChunk);
                            return;
                        }
                        else if (newChunkNum == curChunkNum + 1)
                        {
                            if (curTrack == null)
                            {
                                RaiseError(this, "Invalid file.", SeverityType.Normal, LayerType.UDP);
                                return;
                            }

                            if (file == null)
                            {
                                RaiseError(this, "Stream not set!", SeverityType.Normal, LayerType.UDP);
                                return;
                            }

                            curChunkNum = newChunkNum;

                            // At most 16000 bytes per chunk. For example, a 40000-byte file gives
                            // chunks 1 to 3 of 16000, 16000 and 8000 bytes.
                            var remainder = (int)(file.Length - file.Position);
                            if (remainder > 16000) remainder = 16000;

                            lastChunk = new byte[remainder];
                            file.Read(lastChunk, 0, lastChunk.Length);
                        }
                        else
                        {
                            SendError(e.Value.Source, "Unexpected chunk", false);
                            ResetTransfer();
                            return;
                        }

                        // Percent of the file read, using long maths to avoid overflow. In the
                        // example, after chunk 2 it is 100*32000/40000 = 80. An empty file reports
                        // 100.
                        var curPos = file.Length > 0 ? (int)(100L * file.Position / file.Length) : 100;
                        if (Progress != null) Progress(this, new ValueEventArgs<int>(curPos));

                        // At end of file, the chunk goes out as eFileEndResponse and the stream
                        // closes. A repeat request for that number is still answered from
                        // lastChunk, since curChunkNum and lastChunk are left as they are.
                        if (file.Position < file.Length)
                        {
                            SendFileChunkResponse(e.Value.Source, newChunkNum, lastChunk);
                        }
                        else
                        {
                            SendFileChunkResponse(e.Value.Source, newChunkNum, lastChunk, true);

                            if (file != null) { file.Close(); file = null; if (Progress != null) Progress(this, new ValueEventArgs<int>(0)); }
                        }

                        break;

                    case eCommands.eFileChunkResponse:
                    case eCommands.eFileEndResponse:

                        // Chunk number is at offset 4 and chunk length at offset 8, with the bytes
                        // starting at offset 12.
                        int chunkNum = BitConverter.ToInt32(data, 4);
                        // A response numbered one past the awaited chunk is ignored, as is any
                        // response before a download response has set curChunkNum to 1.
                        if (curChunkNum == chunkNum - 1) return;
                        if (curChunkNum == 0) return;

                        if (curTrack == null)
                        {
                            RaiseError(this, "Invalid file.", SeverityType.Normal, LayerType.UDP);
                            return;
                        }

                        if (file == null)
                        {
                            RaiseError(this, "Stream not set!", SeverityType.Normal, LayerType.UDP);
                            return;
                        }

                        // Any other mismatched number, such as a stale duplicate, counts as loss.
                        // The awaited chunk is requested again, and the sender answers it from its
                        // cached copy.
                        if (chunkNum != curChunkNum)
                        {
                            RaiseDebugInfo(this, "packet loss", DebugInfoType.Important, LayerType.UDP);
                            SendFileChunkRequest(e.Value.Source, curChunkNum);
                            return;
                        }

                        var chunkLen = BitConverter.ToInt32(data, 8);
                        // The length must fit after the 12-byte header; for example, a 100-byte
                        // packet allows at most 88. Otherwise the same chunk is requested again.
                        if (chunkLen < 0 || chunkLen > data.Length - 12)
                        {
                            RaiseDebugInfo(this, "invalid chunk length", DebugInfoType.Important, LayerType.UDP);
                            SendFileChunkRequest(e.Value.Source, curChunkNum);
                            return;
                        }

                        var chunkData = new byte[chunkLen];

                        Buffer.BlockCopy(data, 12, chunkData, 0, chunkLen);

                        file.Write(chunkData, 0, chunkData.Length);

                        // Progress is measured against the size from the download response.
                        var pos = curTrack.FileSize > 0 ? (int)(100L * file.Position / curTrack.FileSize) : 100;
                        if (Progress != null) Progress(this, new ValueEventArgs<int>(pos));

                        // The download finishes when the bytes written reach the announced size or
                        // the sender marked the chunk as last. More bytes than announced raises an
                        // error, but the data stays flushed. ResetTransfer then closes the
                        // caller's stream.
                        if (file.Position >= curTrack.FileSize || cmd == eCommands.eFileEndResponse)
                        {
                            file.Flush();
                            if (file.Position > curTrack.FileSize)
                            {
                                RaiseError(this, "Unexpected size", SeverityType.Normal, LayerType.UDP);
                            }
                            ResetTransfer();
                        }
                        else
                        {
                            // The sender accepts only its current number plus one, so the count
                            // must step by exactly one.
                            curChunkNum++;
                            SendFileChunkRequest(e.Value.Source, curChunkNum);
                        }
                        break;

                    case eCommands.eError:
                        // Text length is at offset 4, and the text starts at offset 8. The local
                        // transfer is dropped before the error is raised.
                        var size = BitConverter.ToInt32(data, 4);
                        var errMsg = System.Text.Encoding.UTF8.GetString(data, 8, size);
                        ResetTransfer();
                        RaiseError(this, "Error from phone", errMsg, SeverityType.Normal, LayerType.UDP);
                        break;

                    default:
                        // Commands with no case here are answered with an eError packet naming
                        // them.
                        SendError(e.Value.Source, "Unexpected command: " + cmd.ToString(), false);
                        break;
                }
            }
            catch (Exception ex)
            {
                SendError(e.Value.Source, ex.Message, false);
            }
        }

        /// <summary>
        /// Local only: no packet is sent. SendAbort also tells the peer.
        /// </summary>
        public void Abort()
        {
            ResetTransfer();
        }

        /// <summary>
        /// Every call in this class passes false, so the error is also raised locally.
        /// </summary>
        public void SendError(IPEndPoint endpoint, string errMsg, bool noRaiseError = false)
        {
            RaiseDebugInfo(this, "SendError: " + errMsg, DebugInfoType.Important, LayerType.UDP);
            if (!noRaiseError) RaiseError(this, errMsg, SeverityType.Normal, LayerType.UDP);

            _broadcaster.SendTo(endpoint, new UDPacket(eCommands.eError, errMsg), false);
        }

        /// <summary>
        /// Reports progress 0 even when no transfer was open.
        /// </summary>
        public void SendAbort(IPEndPoint endpoint)
        {
            RaiseDebugInfo(this, "SendAbort", DebugInfoType.Important, LayerType.UDP);
            ResetTransfer();
            _broadcaster.SendTo(endpoint, new UDPacket(eCommands.eAbort), false);
            if (Progress != null) Progress(this, new ValueEventArgs<int>(0));
        }

        /// <summary>
        /// Sent both directly to the endpoint and to the whole group.
        /// </summary>
        public void SendDirRequest(IPEndPoint endpoint)
        {
            RaiseDebugInfo(this, "SendDirRequest", DebugInfoType.Important, LayerType.UDP);
            _broadcaster.SendTo(endpoint, new UDPacket(eCommands.eDirRequest), true);
            _broadcaster.Broadcast(new UDPacket(eCommands.eDirRequest));
        }

        /// <summary>
        /// The listing is broadcast to the group; the endpoint argument is not used.
        /// </summary>
        public void SendDirResponse(IPEndPoint endpoint, string dir)
        {
            RaiseDebugInfo(this, "SendDirResponse", DebugInfoType.Important, LayerType.UDP);
            _broadcaster.Broadcast(new UDPacket(eCommands.eDirResponse, dir));
        }

        /// <summary>
        /// Must come before the response arrives. The stream becomes the write target, and
        /// ResetTransfer closes it on completion, abort or error.
        /// </summary>
        public void SendFileDownloadRequest(IPEndPoint endpoint, Track track, Stream stream)
        {
            RaiseDebugInfo(this, "SendFileDownloadRequest: " + track.FileName, DebugInfoType.Important, LayerType.UDP);
            curTrack = track;
            file = stream;
            _broadcaster.SendTo(endpoint, new UDPacket(eCommands.eFileDownloadRequest, track.FileName), false);
        }

        public void SendFileDownloadResponse(IPEndPoint endpoint, Track track)
        {
            RaiseDebugInfo(this, "SendFileDownloadResponse: " + track.FileName + ", len: " + track.FileSize + " bytes", DebugInfoType.Important, LayerType.UDP);
            curTrack = track;
            // The size is sent as an int, and the packet is broadcast rather than sent to the
            // endpoint.
            _broadcaster.Broadcast(new UDPacket(eCommands.eFileDownloadResponse, (int)curTrack.FileSize, curTrack.FileName));
        }

        public void SendFileChunkRequest(IPEndPoint endpoint, int chunkNum)
        {
            RaiseDebugInfo(this, "SendFileChunkRequest: " + chunkNum, DebugInfoType.Important, LayerType.UDP);
            // Requests go directly to the server that sent the last packet.
            _broadcaster.SendTo(endpoint, new UDPacket(eCommands.eFileChunkRequest, chunkNum), true);
        }

        /// <summary>
        /// Chunks are broadcast. isLast selects eFileEndResponse, which the receiver treats as
        /// final whatever the byte count.
        /// </summary>
        public void SendFileChunkResponse(IPEndPoint endpoint, int chunkNum, byte[] chunk, bool isLast = false)
        {
            RaiseDebugInfo(this, "SendFileChunkResponse: " + chunkNum + ", len: " + chunk.Length.ToString() + " bytes", DebugInfoType.Important, LayerType.UDP);
            if (!isLast) _broadcaster.Broadcast(new UDPacket(eCommands.eFileChunkResponse, chunkNum, chunk));
            else _broadcaster.Broadcast(new UDPacket(eCommands.eFileEndResponse, chunkNum, chunk));
        }

        #endregion Event Handlers
    }
}
