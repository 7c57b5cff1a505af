/*
 * Builds raw IPv4/TCP packets byte by byte and checks TcpPacket parsing and formatting, and
 * TcpPacketsQueue ordering, against them. Build is the source of every test frame, and Packet
 * parses one and asserts it consumed all its bytes; CaptureTests reuses Packet for its
 * filter-string check. With copies a frame with one byte changed, so each malformed case differs
 * from a good frame in a single field.
 */
using System;
using System.Threading;
using Xunit;

namespace WinPCapDotNetClient
{
 public class PacketTests
 {
  /// <summary>
  /// An IPv4/TCP packet from 127.0.0.1:8080 to 127.0.0.2:443 with 20-byte headers, ACK 0x01020304
  /// and payload bytes 1, 2, 3...
  /// </summary>
  internal static byte[] Build(byte flags, uint seq, int payload_length)
  {
   byte[] packet = new byte[40 + payload_length];
   // 0x45 is version 4 with a 5-word (20-byte) header. Bytes 2-3 hold the total length big-endian,
   // and byte 9 is protocol 6 (TCP).
   packet[0] = 0x45;
   packet[2] = (byte)(packet.Length >> 8);
   packet[3] = (byte)packet.Length;
   packet[9] = 6;
   // Source and destination IPs fill offsets 12-19, followed by ports 0x1F90 = 8080 and 0x01BB =
   // 443.
   new byte[] { 127, 0, 0, 1, 127, 0, 0, 2, 0x1F, 0x90, 0x01, 0xBB }.CopyTo(packet, 12);
   // From offset 24 come the big-endian sequence number, acknowledgment 0x01020304, data offset
   // 0x50 (5 words, 20 bytes) and flags. Checksums and window stay zero.
   new byte[] { (byte)(seq >> 24), (byte)(seq >> 16), (byte)(seq >> 8), (byte)seq, 1, 2, 3, 4, 0x50, flags }.CopyTo(packet, 24);
   for (int i = 0; i < payload_length; i++)
    packet[40 + i] = (byte)(i + 1);
   return packet;
  }

  internal static TcpPacket Packet(byte flags, uint seq, int payload_length)
  {
   byte[] bytes = Build(flags, seq, payload_length);
   TcpPacket packet = new TcpPacket();
   Assert.Equal(bytes.Length, packet.Parse(bytes, bytes.Length));
   return packet;
  }

  private static byte[] With(byte[] packet, int index, byte value)
  {
   // Cloning keeps the caller's good frame intact across several mutations.
   byte[] copy = (byte[])packet.Clone();
   copy[index] = value;
   return copy;
  }

  [Fact]
  public void ParseReadsAnIPv4TcpPacket()
  {
   TcpPacket packet = new TcpPacket();
   Assert.Equal(43, packet.Parse(Build(TcpPacket.FLAG_PSH | TcpPacket.FLAG_ACK, 0x89ABCDEF, 3), 43));
   Assert.Equal("127.0.0.1", packet.SourceIP.ToString());
   Assert.Equal("127.0.0.2", packet.DestinationIP.ToString());
   Assert.Equal(8080, packet.SourcePort);
   Assert.Equal(443, packet.DestinationPort);
   Assert.Equal(0x89ABCDEFu, packet.SequenceNumber);
   Assert.Equal(0x01020304u, packet.AcknowledgmentNumber);
   Assert.Equal(TcpPacket.FLAG_PSH | TcpPacket.FLAG_ACK, packet.Flags);
   Assert.Equal(new byte[] { 1, 2, 3 }, packet.Data);
  }

  [Fact]
  public void ParseRejectsMalformedPackets()
  {
   TcpPacket packet = new TcpPacket();
   byte[] good = Build(TcpPacket.FLAG_ACK, 1, 3);
   // Each case here returns -1: a null buffer, a length under the 20-byte IP header, a length
   // beyond the buffer, IHL 1, a TCP data offset of 4 words (16 bytes), and a length one short of
   // the 43-byte IP total. The padded 49-byte buffer still parses to 43, so the IP total length,
   // not the buffer length, bounds the payload. A version-6 byte or UDP protocol throws instead of
   // returning -1.
   Assert.Equal(-1, packet.Parse(null, 43));
   Assert.Equal(-1, packet.Parse(good, 19));
   Assert.Equal(-1, packet.Parse(good, 44));
   Assert.Equal(-1, packet.Parse(With(good, 0, 0x41), 43));
   Assert.Equal(-1, packet.Parse(With(good, 32, 0x40), 43));
   Assert.Equal(-1, packet.Parse(good, 42));
   byte[] padded = new byte[49];
   good.CopyTo(padded, 0);
   Assert.Equal(43, packet.Parse(padded, 49));
   Assert.Equal(3, packet.Data.Length);
   Assert.Throws<ApplicationException>(() => packet.Parse(With(good, 0, 0x65), 43));
   Assert.Throws<ApplicationException>(() => packet.Parse(With(good, 9, 17), 43));
  }

  [Fact]
  public void ToStringPutsFlagLettersInTheirPlaces()
  {
   // Letters sit in fixed FSRPAU slots, with spaces for clear flags; 0x3F sets all six.
   Assert.Contains("[ S  A ]", Packet(TcpPacket.FLAG_SYN | TcpPacket.FLAG_ACK, 1, 0).ToString());
   Assert.Contains("[FSRPAU]", Packet(0x3F, 1, 0).ToString());
  }

  [Fact]
  public void QueueReturnsPacketsInSequenceOrder()
  {
   TcpPacketsQueue queue = new TcpPacketsQueue();
   // The SYN at 100 takes one sequence number, so 101 with 3 bytes follows and ends at 104. The
   // 104 packet arrives before 101 yet comes out last.
   queue.NewPacket(Packet(TcpPacket.FLAG_SYN, 100, 0));
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 104, 2));
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 101, 3));
   Assert.Equal(100u, queue.GetNextPacket(1000).SequenceNumber);
   Assert.Equal(101u, queue.GetNextPacket(1000).SequenceNumber);
   Assert.Equal(104u, queue.GetNextPacket(1000).SequenceNumber);
   Assert.True(queue.IsEmpty);
  }

  [Fact]
  public void QueueWaitsReplacesResetsAndTakesANamedSequence()
  {
   TcpPacketsQueue queue = new TcpPacketsQueue();
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 100, 3));
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 106, 1));
   Assert.Equal(100u, queue.GetNextPacket(1000).SequenceNumber);
   // After 100 with 3 bytes the next expected sequence is 103, so the queued 106 is held back and
   // a 50 ms wait yields null.
   Assert.Null(queue.GetNextPacket(50));
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 103, 2));
   // A second packet with the same sequence replaces the first, so the 3-byte one is returned.
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 103, 3));
   Assert.Equal(3, queue.GetNextPacket(1000).Data.Length);
   // The RST is handed out even though 106 was pending, and the queue is empty afterwards.
   queue.NewPacket(Packet(TcpPacket.FLAG_RST, 500, 0));
   Assert.Equal(500u, queue.GetNextPacket(1000).SequenceNumber);
   Assert.True(queue.IsEmpty);
   queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 700, 4));
   uint id = 700;
   // A caller-supplied sequence is advanced by the payload, 700 + 4 = 704. A named sequence also
   // waits for a packet that another thread adds later.
   Assert.Equal(700u, queue.GetNextPacket(1000, ref id).SequenceNumber);
   Assert.Equal(704u, id);
   uint later = 900;
   new Thread(delegate() { Thread.Sleep(100); queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 900, 0)); }).Start();
   Assert.Equal(900u, queue.GetNextPacket(2000, ref later).SequenceNumber);
   // After Reset, 800 is returned even though it is below the last sequence handled.
   new Thread(delegate() { Thread.Sleep(100); queue.Reset(); queue.NewPacket(Packet(TcpPacket.FLAG_ACK, 800, 0)); }).Start();
   Assert.Equal(800u, queue.GetNextPacket(2000).SequenceNumber);
  }
 }
}
