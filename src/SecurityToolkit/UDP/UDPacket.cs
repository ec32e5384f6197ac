/*
 * Builds and reads command datagrams whose first 4 bytes are the command id, written by
 * BitConverter in machine byte order. Each constructor lays out one payload form after the id: an
 * int at offset 4; a UTF-8 string with its byte count at 4 and its bytes from 8; an int at 4, a
 * byte count at 8 and string or raw bytes from 12; or raw bytes from 4 with no length. Body, Clone
 * and ToString all read back from the one stored array, and ToString decodes the payload only for
 * some commands.
 */
using System;
using System.Net;
using System.Text;

namespace SecurityToolkit.UDP
{
    public class UDPacket
    {
        /// <summary>
        /// No constructor sets this, so it stays null until a caller assigns it.
        /// </summary>
        public IPEndPoint Source;

        /// <summary>
        /// Holds the whole wire form, id included; ByteArray hands out this same array, so writing
        /// into it changes the packet.
        /// </summary>
        private byte[] _datagram;
        private eCommands _commandId;

        public byte[] ByteArray { get { return _datagram; } }
        public eCommands CommandId { get { return _commandId; } }

        public byte[] Body
        {
            get
            {
                // Everything after the 4-byte id: 4 bytes for an int packet, an empty array for an
                // id-only packet.
                byte[] body = new byte[_datagram.Length - 4];
                Buffer.BlockCopy(_datagram, 4, body, 0, body.Length);
                return body;
            }
        }

        public UDPacket(eCommands commandId)
        {
            _commandId = commandId;

            // BitConverter.GetBytes on an int always yields 4 bytes, which fills exactly the
            // header slot.
            byte[] tmp = BitConverter.GetBytes((int)commandId);
            _datagram = new byte[4];

            Buffer.BlockCopy(tmp, 0, _datagram, 0, tmp.Length);
        }

        public UDPacket(eCommands commandId, int param)
        {
            _commandId = commandId;

            byte[] tmp = BitConverter.GetBytes((int)commandId);
            byte[] par = BitConverter.GetBytes(param);
            _datagram = new byte[8];

            Buffer.BlockCopy(tmp, 0, _datagram, 0, tmp.Length);
            Buffer.BlockCopy(par, 0, _datagram, 4, 4);
        }

        public UDPacket(eCommands commandId, string param)
        {
            _commandId = commandId;

            byte[] tmp = BitConverter.GetBytes((int)commandId);
            byte[] par = Encoding.UTF8.GetBytes(param);
            // The prefix is the UTF-8 byte count, not the character count: "é" encodes to 2 bytes,
            // so the datagram is 8 + 2 = 10 bytes with 2 stored at offset 4.
            byte[] len = BitConverter.GetBytes(par.Length);
            _datagram = new byte[8 + par.Length];

            Buffer.BlockCopy(tmp, 0, _datagram, 0, tmp.Length);
            Buffer.BlockCopy(len, 0, _datagram, 4, len.Length);
            Buffer.BlockCopy(par, 0, _datagram, 8, par.Length);
        }

        public UDPacket(eCommands commandId, int param1, string param2)
        {
            _commandId = commandId;

            byte[] tmp = BitConverter.GetBytes((int)commandId);
            byte[] value1 = BitConverter.GetBytes(param1);

            byte[] value2 = Encoding.UTF8.GetBytes(param2);
            byte[] len = BitConverter.GetBytes(value2.Length);

            // 12 bytes cover the id, param1 and the length prefix; param2 "ab" gives a 14-byte
            // datagram.
            _datagram = new byte[12 + value2.Length];

            Buffer.BlockCopy(tmp, 0, _datagram, 0, tmp.Length);
            Buffer.BlockCopy(value1, 0, _datagram, 4, value1.Length);
            Buffer.BlockCopy(len, 0, _datagram, 8, len.Length);
            Buffer.BlockCopy(value2, 0, _datagram, 12, value2.Length);
        }

        public UDPacket(eCommands commandId, byte[] param)
        {
            _commandId = commandId;

            byte[] tmp = BitConverter.GetBytes((int)commandId);
            // No length prefix is written, so a reader learns the payload size only from the
            // datagram length.
            _datagram = new byte[4 + param.Length];

            Buffer.BlockCopy(tmp, 0, _datagram, 0, tmp.Length);
            Buffer.BlockCopy(param, 0, _datagram, 4, param.Length);
        }

        public UDPacket(eCommands commandId, int param1, byte[] param2)
        {
            _commandId = commandId;

            byte[] tmp = BitConverter.GetBytes((int)commandId);
            byte[] value1 = BitConverter.GetBytes(param1);
            byte[] len = BitConverter.GetBytes(param2.Length);
            // Same layout as the int-plus-string form, but the bytes are copied as given.
            _datagram = new byte[12 + param2.Length];

            Buffer.BlockCopy(tmp, 0, _datagram, 0, tmp.Length);
            Buffer.BlockCopy (value1, 0, _datagram, 4, value1.Length);
            Buffer.BlockCopy (len, 0, _datagram, 8, len.Length);
            Buffer.BlockCopy(param2, 0, _datagram, 12, param2.Length);
        }

        public UDPacket Clone()
        {
            // Rebuilding through the raw-bytes constructor reproduces the same bytes in a new
            // array; Source is not carried over.
            var body = new byte[_datagram.Length - 4];
            Buffer.BlockCopy(_datagram, 4, body, 0, body.Length);
            return new UDPacket(_commandId, body);
        }

        public override string ToString()
        {
            string par = string.Empty;
            // Each case reads the payload in the layout that command is expected to carry;
            // commands without a case print empty brackets, e.g. "eWhoAmI[]" never occurs but an
            // unlisted command shows as "name[]".
            switch (_commandId)
            {
                // Reads a length-prefixed string: the byte count at offset 4, then that many UTF-8
                // bytes from 8.
                case eCommands.eWhoAmI:
                    {
                        int len1 = BitConverter.ToInt32(_datagram, 4);
                        par = Encoding.UTF8.GetString(_datagram, 8, len1);
                    } break;

                case eCommands.eFileDownloadRequest:
                    {
                        int len1 = BitConverter.ToInt32(_datagram, 4);
                        par = Encoding.UTF8.GetString(_datagram, 8, len1);
                    } break;

                // These commands show only the int stored at offset 4.
                case eCommands.eFileChunkRequest:
                case eCommands.eFileEndResponse:
                    {
                        int len1 = BitConverter.ToInt32(_datagram, 4);
                        par = len1.ToString();
                    }break;

                case eCommands.eAudioFrameResponse:
                    {
                        int len1 = BitConverter.ToInt32(_datagram, 4);
                        par = len1.ToString();
                    } break;

                case eCommands.eVideoFrameResponse:
                    {
                        // In the int-plus-bytes layout, offset 8 holds the byte count of the
                        // payload, so this shows the size of the payload.
                        int len1 = BitConverter.ToInt32(_datagram, 8);
                        par = len1.ToString();
                    } break;

                case eCommands.eError:
                    {
                        int len = BitConverter.ToInt32(_datagram, 4);
                        par = Encoding.UTF8.GetString(_datagram, 8, len);
                    } break;
            }

            return _commandId.ToString() + "[" + par + "]";
        }

    }
}
