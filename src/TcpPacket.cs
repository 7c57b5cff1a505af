/*
 * Parses one raw IPv4 datagram that carries a TCP segment into its addresses, ports, sequence and
 * acknowledgment numbers, flag byte and payload, and formats them as one text line. Parse fills
 * every field through the private setters, so an instance holds data only after Parse has returned
 * a positive size. ToString reads Data.Length, so it needs a successful Parse first. Parse returns
 * -1 for input that is too short or whose lengths disagree, and throws ApplicationException for a
 * datagram that is not IPv4 or not TCP.
 */
using System;
using System.Net;

namespace  WinPCapDotNetClient
{
 public class TcpPacket
 {
  /// <summary>
  /// Bit masks for the TCP flags byte, which Parse reads from offset 13 of the TCP header; ToString
  /// tests each one with AND.
  /// </summary>
  public const byte FLAG_URG = 0x20;
  public const byte FLAG_ACK = 0x10;
  public const byte FLAG_PSH = 0x8;
  public const byte FLAG_RST = 0x4;
  public const byte FLAG_SYN = 0x2;  
  public const byte FLAG_FIN = 0x1;
  protected IPAddress source_ip;
  protected IPAddress destination_ip;
  protected int source_port;
  protected int destination_port;
  protected byte[] data;
  protected uint sequence_number;
  protected uint acknowledgment_number;
  protected byte flags;
  [System.ComponentModel.Browsable(false)]
  public IPAddress SourceIP { get { return source_ip; } private set { source_ip = value; } }
  [System.ComponentModel.Browsable(false)]
  public IPAddress DestinationIP { get { return destination_ip; } private set { destination_ip = value; } }
  [System.ComponentModel.Browsable(false)]
  public int SourcePort { get { return source_port; } private set { source_port = value; } }
  [System.ComponentModel.Browsable(false)]
  public int DestinationPort { get { return destination_port; } private set { destination_port = value; } }
  [System.ComponentModel.Browsable(false)]
  public byte[] Data { get { return data; } private set { data = value; } }
  [System.ComponentModel.Browsable(false)]
  public uint SequenceNumber { get { return sequence_number; } private set { sequence_number = value; } }
  [System.ComponentModel.Browsable(false)]
  public uint AcknowledgmentNumber { get { return acknowledgment_number; } private set { acknowledgment_number = value; } }
  [System.ComponentModel.Browsable(false)]
  public byte Flags { get { return flags; } private set { flags = value; } }
  
  /// <summary>
  /// Raw packet should contain:
  /// IP4 header: >= 20 bytes
  /// TCP header: 20 byte + options (0 - 40 bytes)
  /// Data
  /// </summary>
  public int Parse(byte[] packet, int size)
  {  
   // size is the number of valid bytes in packet; fewer than 20 cannot hold even a minimal IPv4
   // header.
   if (packet == null || size < 20 || size > packet.Length)
    return -1;
   bool is_ip4 = ((packet[0] & 0xF0) >> 4) == 4;
   if (!is_ip4)
    throw new System.ApplicationException("Received non IP4 packet");
   // Byte 9 of the IPv4 header is the protocol field, and 6 means TCP.
   bool is_tcp = packet[9] == 0x06;
   if (!is_tcp)
    throw new System.ApplicationException("Received non TCP packet");
    
   // Parse IP rest

   // IP4 header length = low 4 bits of the first byte * 32 bit = value * 4 bytes
   // 0x0F = 0000 1111b
   // header_len = 4 * (first_byte AND 0x0F)
   
   int ip4_header_len = (packet[0] & 0x0F) << 2;
   // The IP header plus at least a 20-byte TCP header must fit in size before the TCP fields below
   // are read, e.g. a first byte of 0x45 gives 5 * 4 = 20 bytes.
   if (ip4_header_len < 20 || ip4_header_len + 20 > size)
    return -1;

   // IP4 packet total size = 16 bit number
   int full_packet_size = (packet[2] << 8) + packet[3];

   // Parse TCP
   // TCP header length address = IP4 header length + 12
   // TCP header length = first 4 bits * 32 bit = value * 4 bytes
   // header_len = (byte(addr) AND 0xF0) / 4   
   int tcp_header_len = (packet[ip4_header_len + 12] & 0xF0) >> 2;
   
   // Check received packet length...
   if (full_packet_size > size)
    return -1;
   // The TCP data offset is in the high nibble, so shifting right by 2 both moves it down and
   // multiplies by 4, e.g. 0x50 >> 2 = 20 bytes.
   if (tcp_header_len < 20 || full_packet_size < ip4_header_len + tcp_header_len)
    return -1;

   // Parse all the data
   // First, get the IP addresses
   
   byte[] address = new byte[4];
   // The source address is at bytes 12-15 and the destination at 16-19, in network order, which is
   // the order IPAddress(byte[]) expects.
   address[0] = packet[12];
   address[1] = packet[12 + 1];
   address[2] = packet[12 + 2];
   address[3] = packet[12 + 3];
   SourceIP = new IPAddress(address);
   address = new byte[4];
   address[0] = packet[16];
   address[1] = packet[16 + 1];
   address[2] = packet[16 + 2];
   address[3] = packet[16 + 3];
   DestinationIP = new IPAddress(address);
   // Ports are 16-bit big-endian values at the start of the TCP header.
   SourcePort = (packet[ip4_header_len] << 8) + packet[ip4_header_len + 1];
   DestinationPort = (packet[ip4_header_len + 2] << 8) + packet[ip4_header_len + 3];
   // The uint casts keep the top byte unsigned, e.g. bytes 80 00 00 01 give 2147483649.
   SequenceNumber = ((uint)packet[ip4_header_len + 4] << 24) +((uint)packet[ip4_header_len + 5] << 16) + ((uint)packet[ip4_header_len + 6] << 8) + packet[ip4_header_len + 7];
   AcknowledgmentNumber = ((uint)packet[ip4_header_len + 8] << 24) + ((uint)packet[ip4_header_len + 9] << 16) + ((uint)packet[ip4_header_len + 10] << 8) + packet[ip4_header_len + 11];
   // Only this byte is kept; its low six bits line up with the FLAG_ constants.
   Flags = packet[ip4_header_len + 13];

   // Copy data
   data = new byte[(full_packet_size - (ip4_header_len + tcp_header_len))];
   // The payload is the IP total length minus both headers, so buffer bytes after full_packet_size
   // are left out, e.g. total 60, IP 20, TCP 32 gives 8 bytes.
   Array.Copy(packet, ip4_header_len + tcp_header_len, data, 0, this.data.Length);
   return full_packet_size;
  }
  
  public override string ToString()
  {
   // Six slots, FIN at index 0 through URG at index 5, blank where a flag is clear, e.g. SYN+ACK
   // prints " S  A ".
   char[] flags = new string(' ', 6).ToCharArray();
   if ((Flags & FLAG_URG) != 0)
    flags[5] = 'U';
   if ((Flags & FLAG_ACK) != 0)
    flags[4] = 'A';
   if ((Flags & FLAG_PSH) != 0)
    flags[3] = 'P';
   if ((Flags & FLAG_RST) != 0)
    flags[2] = 'R';
   if ((Flags & FLAG_SYN) != 0)
    flags[1] = 'S';
   if ((Flags & FLAG_FIN) != 0)
    flags[0] = 'F';
   
   // Argument 7 is the flags text, placed after the destination port and before the byte count.
   return string.Format("from {0}.{1,-5} to {2}.{3,-5}     [{7}]   {4,10} bytes    SEQ={5,-12}    ACK={6,-12}", SourceIP, SourcePort, DestinationIP, DestinationPort, Data.Length, SequenceNumber, AcknowledgmentNumber, new string(flags));
  }
 }
}
