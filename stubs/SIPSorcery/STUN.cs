// Stand-in for the STUN server classes of SIPSorcery (SIPSorcery.Net.STUNServer, STUNListener, STUNMessage),
// written from AgentSTUNServer: a listener per UDP port and a server answering STUN binding requests (RFC 5389)
// with the sender's address in XOR-MAPPED-ADDRESS.
using System.Net;
using System.Net.Sockets;

namespace SIPSorcery.Net
{
    public delegate void STUNSendMessageDelegate(IPEndPoint dstEndPoint, byte[] buffer);
    public delegate void STUNMessageReceivedDelegate(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, byte[] buffer, int bufferLength);
    public delegate void STUNTraceDelegate(IPEndPoint localEndPoint, IPEndPoint remoteEndPoint, STUNMessage stunMessage);

    public class STUNListener
    {
        private readonly Socket _socket;
        private readonly IPEndPoint _localEndPoint;
        private volatile bool _closed;

        public event STUNMessageReceivedDelegate MessageReceived;

        public STUNListener(IPEndPoint localEndPoint)
        {
            _localEndPoint = localEndPoint;
            _socket = new Socket(localEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            _socket.Bind(localEndPoint);
            new Thread(Listen) { IsBackground = true, Name = "stunlistener-" + localEndPoint.Port }.Start();
        }

        private void Listen()
        {
            var buffer = new byte[2048];
            while (true)
            {
                EndPoint remote = new IPEndPoint(_localEndPoint.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                int length;
                try { length = _socket.ReceiveFrom(buffer, ref remote); }
                catch (SocketException) when (!_closed) { continue; }
                catch (Exception) when (_closed) { return; }
                MessageReceived?.Invoke(_localEndPoint, (IPEndPoint)remote, buffer, length);
            }
        }

        public void Send(IPEndPoint destinationEndPoint, byte[] buffer) => _socket.SendTo(buffer, destinationEndPoint);

        public void Close()
        {
            _closed = true;
            _socket.Dispose();
        }
    }

    public class STUNServer
    {
        private readonly IPEndPoint _primaryEndPoint, _secondaryEndPoint;
        private STUNSendMessageDelegate _primarySend, _secondarySend;

        public event STUNTraceDelegate STUNPrimaryRequestInTraceEvent;
        public event STUNTraceDelegate STUNSecondaryRequestInTraceEvent;
        public event STUNTraceDelegate STUNPrimaryResponseOutTraceEvent;
        public event STUNTraceDelegate STUNSecondaryResponseOutTraceEvent;

        public STUNServer(IPEndPoint primaryEndPoint, STUNSendMessageDelegate primarySend, IPEndPoint secondaryEndPoint, STUNSendMessageDelegate secondarySend)
        {
            _primaryEndPoint = primaryEndPoint;
            _primarySend = primarySend;
            _secondaryEndPoint = secondaryEndPoint;
            _secondarySend = secondarySend;
        }

        public void STUNPrimaryReceived(IPEndPoint localEndPoint, IPEndPoint receivedEndPoint, byte[] buffer, int bufferLength) =>
            Answer(true, receivedEndPoint, buffer, bufferLength);

        public void STUNSecondaryReceived(IPEndPoint localEndPoint, IPEndPoint receivedEndPoint, byte[] buffer, int bufferLength) =>
            Answer(false, receivedEndPoint, buffer, bufferLength);

        private void Answer(bool primary, IPEndPoint remote, byte[] buffer, int bufferLength)
        {
            var request = STUNMessage.ParseSTUNMessage(buffer, bufferLength);
            var send = primary ? _primarySend : _secondarySend;
            if (request == null || request.MessageType != STUNMessage.BindingRequest || send == null)
                return;
            var local = primary ? _primaryEndPoint : _secondaryEndPoint;
            (primary ? STUNPrimaryRequestInTraceEvent : STUNSecondaryRequestInTraceEvent)?.Invoke(local, remote, request);
            var response = new STUNMessage { MessageType = STUNMessage.BindingSuccessResponse, TransactionId = request.TransactionId, XorMappedAddress = remote };
            (primary ? STUNPrimaryResponseOutTraceEvent : STUNSecondaryResponseOutTraceEvent)?.Invoke(local, remote, response);
            send(remote, response.ToByteBuffer());
        }

        public void Stop()
        {
            _primarySend = null;
            _secondarySend = null;
        }
    }

    public class STUNMessage
    {
        public const ushort BindingRequest = 0x0001;
        public const ushort BindingSuccessResponse = 0x0101;
        private const uint MagicCookie = 0x2112A442;
        private const ushort XorMappedAddressAttribute = 0x0020;

        public ushort MessageType;
        public byte[] TransactionId = new byte[12];
        public IPEndPoint XorMappedAddress;

        /// <summary>Reads the 20-byte header; attributes are not needed by the server. Null if not STUN.</summary>
        public static STUNMessage ParseSTUNMessage(byte[] buffer, int bufferLength)
        {
            if (bufferLength < 20 || (buffer[0] & 0xC0) != 0 || ReadUInt32(buffer, 4) != MagicCookie)
                return null;
            return new STUNMessage { MessageType = (ushort)(buffer[0] << 8 | buffer[1]), TransactionId = buffer[8..20] };
        }

        public byte[] ToByteBuffer()
        {
            byte[] address = XorMappedAddress?.Address.GetAddressBytes() ?? [];
            int attributeLength = address.Length == 0 ? 0 : 4 + 4 + address.Length;
            var buffer = new byte[20 + attributeLength];
            WriteUInt16(buffer, 0, MessageType);
            WriteUInt16(buffer, 2, (ushort)attributeLength);
            WriteUInt32(buffer, 4, MagicCookie);
            TransactionId.CopyTo(buffer, 8);
            if (attributeLength > 0)
            {
                WriteUInt16(buffer, 20, XorMappedAddressAttribute);
                WriteUInt16(buffer, 22, (ushort)(4 + address.Length));
                buffer[25] = (byte)(address.Length == 4 ? 0x01 : 0x02);
                WriteUInt16(buffer, 26, (ushort)(XorMappedAddress.Port ^ (MagicCookie >> 16)));
                // The key is the magic cookie followed by the transaction id (RFC 5389 15.2).
                for (int i = 0; i < address.Length; i++)
                    buffer[28 + i] = (byte)(address[i] ^ buffer[4 + i]);
            }
            return buffer;
        }

        public override string ToString() =>
            $"STUN 0x{MessageType:X4} tx {Convert.ToHexString(TransactionId)}" + (XorMappedAddress != null ? $" xor-mapped {XorMappedAddress}" : "");

        private static uint ReadUInt32(byte[] b, int i) => (uint)(b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3]);
        private static void WriteUInt16(byte[] b, int i, ushort v) { b[i] = (byte)(v >> 8); b[i + 1] = (byte)v; }
        private static void WriteUInt32(byte[] b, int i, uint v) { WriteUInt16(b, i, (ushort)(v >> 16)); WriteUInt16(b, i + 2, (ushort)v); }
    }
}
