// Stand-in for SIPSorcery.Net's RTCP types (not served): parses the compound RTCP that a remote peer
// sends (transport-wide congestion control feedback, PLI, FIR) and remembers the send times of the
// transport-wide sequence numbers, in the shapes 002 reads (TWCCFeedbacks, TwccSentPacketTracker).

using System.Buffers.Binary;

namespace SIPSorcery.Net
{
    public enum RTCPReportTypesEnum : byte { SR = 200, RR = 201, SDES = 202, BYE = 203, APP = 204, RTPFB = 205, PSFB = 206 }

    /// <summary>Payload-specific feedback message types (FMT), RFC 4585 and RFC 5104.</summary>
    public enum PSFBFeedbackTypesEnum : byte { PictureLossIndication = 1, FullIntraRequest = 4 }

    public enum TWCCPacketStatusType { NotReceived, ReceivedSmallDelta, ReceivedLargeOrNegativeDelta, Reserved }

    public class RTCPHeader
    {
        public RTCPReportTypesEnum PacketType;
        /// <summary>The FMT field of a feedback packet.</summary>
        public byte FeedbackMessageType;
    }

    public class RTCPFeedback
    {
        public RTCPHeader Header;
        public uint SenderSSRC;
        public uint MediaSSRC;

        public RTCPFeedback(ReadOnlySpan<byte> packet)
        {
            Header = new RTCPHeader { PacketType = (RTCPReportTypesEnum)packet[1], FeedbackMessageType = (byte)(packet[0] & 0x1F) };
            SenderSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(4));
            MediaSSRC = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(8));
        }
    }

    public class TWCCPacketStatus
    {
        public ushort SequenceNumber;
        public TWCCPacketStatusType Status;
        /// <summary>Receive delta in microseconds (the wire carries multiples of 250 us).</summary>
        public int? Delta;
    }

    /// <summary>Transport-wide congestion control feedback (RTPFB, FMT 15, draft-holmer-rmcat-transport-wide-cc-extensions-01).</summary>
    public class RTCPTWCCFeedback
    {
        /// <summary>In multiples of 64 ms.</summary>
        public uint ReferenceTime;
        public List<TWCCPacketStatus> PacketStatuses = new();

        public RTCPTWCCFeedback(ReadOnlySpan<byte> packet)
        {
            ushort baseSeq = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(12));
            int count = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(14));
            ReferenceTime = BinaryPrimitives.ReadUInt32BigEndian(packet.Slice(16)) >> 8;
            int offset = 20;
            while (PacketStatuses.Count < count)
            {
                int chunk = BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset));
                offset += 2;
                if ((chunk & 0x8000) == 0)
                {
                    // Run length chunk: one symbol repeated.
                    for (int i = 0; i < (chunk & 0x1FFF) && PacketStatuses.Count < count; i++)
                        Add(baseSeq, (chunk >> 13) & 3);
                }
                else
                {
                    // Status vector chunk: 14 one-bit or 7 two-bit symbols.
                    int bits = (chunk & 0x4000) == 0 ? 1 : 2;
                    for (int shift = 14 - bits; shift >= 0 && PacketStatuses.Count < count; shift -= bits)
                        Add(baseSeq, (chunk >> shift) & (bits == 1 ? 1 : 3));
                }
            }
            foreach (TWCCPacketStatus status in PacketStatuses)
            {
                if (status.Status == TWCCPacketStatusType.ReceivedSmallDelta)
                {
                    status.Delta = packet[offset++] * 250;
                }
                else if (status.Status == TWCCPacketStatusType.ReceivedLargeOrNegativeDelta)
                {
                    status.Delta = BinaryPrimitives.ReadInt16BigEndian(packet.Slice(offset)) * 250;
                    offset += 2;
                }
            }
        }

        private void Add(ushort baseSeq, int symbol) =>
            PacketStatuses.Add(new TWCCPacketStatus { SequenceNumber = (ushort)(baseSeq + PacketStatuses.Count), Status = (TWCCPacketStatusType)symbol });
    }

    public class RTCPCompoundPacket
    {
        public List<RTCPTWCCFeedback> TWCCFeedbacks { get; } = new();
        /// <summary>The first feedback packet other than transport-wide feedback (PLI, FIR, NACK...).</summary>
        public RTCPFeedback Feedback { get; }

        /// <summary>Throws on a packet that is not well-formed RTCP.</summary>
        public RTCPCompoundPacket(ReadOnlySpan<byte> packet)
        {
            for (int offset = 0; offset < packet.Length;)
            {
                ReadOnlySpan<byte> part = packet.Slice(offset, (BinaryPrimitives.ReadUInt16BigEndian(packet.Slice(offset + 2)) + 1) * 4);
                if (part[0] >> 6 != 2)
                    throw new FormatException("Not an RTCP version 2 packet.");
                var type = (RTCPReportTypesEnum)part[1];
                if (type == RTCPReportTypesEnum.RTPFB && (part[0] & 0x1F) == 15)
                    TWCCFeedbacks.Add(new RTCPTWCCFeedback(part));
                else if ((type == RTCPReportTypesEnum.RTPFB || type == RTCPReportTypesEnum.PSFB) && Feedback == null)
                    Feedback = new RTCPFeedback(part);
                offset += part.Length;
            }
        }
    }

    /// <summary>Send times of the transport-wide sequence numbers, on the Stopwatch.GetTimestamp() clock.</summary>
    public class TwccSentPacketTracker
    {
        private readonly long[] _sendTicks = new long[65536];

        internal void Record(ushort transportSeq, long sendStopwatchTicks) => Volatile.Write(ref _sendTicks[transportSeq], sendStopwatchTicks);

        public bool TryGetSendTime(ushort transportSeq, ref long sendStopwatchTicks)
        {
            long ticks = Volatile.Read(ref _sendTicks[transportSeq]);
            if (ticks == 0)
                return false;
            sendStopwatchTicks = ticks;
            return true;
        }
    }

    public class RTCPSession
    {
        public event Action<SDPMediaTypesEnum, RTCPCompoundPacket> OnReportReadyToSend;
    }
}
