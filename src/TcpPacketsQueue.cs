/*
 * Reorders parsed TCP packets by sequence number so a consumer receives them in stream order.
 * NewPacket stores each packet keyed by its sequence number, a later duplicate replacing the
 * earlier one, and sets an auto-reset event when the expected sequence is present; GetNextPacket
 * waits on that event, removes the expected packet and advances the expected sequence. The
 * dictionary is the lock for every access to the stored packets. The first packet after Reset sets
 * where delivery starts, and an RST clears all stored packets and restarts from its own sequence.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace WinPCapDotNetClient
{
 public class TcpPacketsQueue
 {
  private bool initialized = false;
  private long clientsequence = 0;
  private long serversequence = 0;
  private Dictionary<uint, TcpPacket> packets;
  /// <summary>
  /// Sequence number of the packet to hand out next; meaningful only once initialized is true.
  /// </summary>
  private uint next_seq;
  private TcpPacket lastpacket;
  private EventWaitHandle event_packets_available;


   public TcpPacketsQueue()
   {
    Reset();
   }
   public void Reset()
   {
    // The event and the dictionary are kept and cleared, so a consumer waiting on them is not lost.
    if (this.event_packets_available != null)
     this.event_packets_available.Reset();
    else
     this.event_packets_available = new EventWaitHandle(false, EventResetMode.AutoReset);
    this.initialized = false;
    if (this.packets != null)
    {
     lock(this.packets)
     packets.Clear();
    }
    else
     this.packets = new Dictionary<uint, TcpPacket>();
   }
   public void Close()
   {
    this.event_packets_available.Set();
    this.event_packets_available.Close();
    this.event_packets_available = null;
   }
   public bool IsEmpty { get { return this.packets.Count < 1; } }
   public long ClientSequence { 
    get { return clientsequence; }
    set { clientsequence = value;  }
   }
   public long ServerSequence { 
    get { return serversequence; }
    set { serversequence = value;}
   }
   
  public void NewPacket(TcpPacket p)
  {
   // Packets arriving later with a lower sequence are stored but never reached unless named to the
   // two-argument GetNextPacket.
   if (!this.initialized)
   {
    this.next_seq = p.SequenceNumber;
    this.lastpacket = p;
    this.initialized = true;
   }
   // The RST itself is stored next at its own sequence, so it becomes the next packet delivered.
   if ((p.Flags & TcpPacket.FLAG_RST) != 0)
   {
    lock(this.packets)
    {
     this.next_seq = p.SequenceNumber;
     this.lastpacket = p;
     this.packets.Clear();
    }
   }
   lock(this.packets)
   if (!this.packets.ContainsKey(p.SequenceNumber))
   {
    this.packets.Add(p.SequenceNumber, p);
   }
   else
   {
    this.packets[p.SequenceNumber] = p;
   }
   // Out-of-order arrivals do not wake the consumer; only the expected sequence sets the event.
   if (this.Contains(this.next_seq))
    this.event_packets_available.Set();
  }

  private bool Contains(uint seq)
  {
   lock(this.packets)
    return this.packets.ContainsKey(seq);
  }
  
  /// <summary>
  /// Returns null if the expected packet has not arrived within timeout milliseconds.
  /// </summary>
  public TcpPacket GetNextPacket(int timeout)
  {
   TcpPacket packet;
   if (!this.Contains(this.next_seq))
   {
    // The event is cleared before waiting so a signal left from an earlier packet does not wake
    // the wait at once; the sequence is looked up again after, in case it arrived in between.
    this.event_packets_available.Reset();
    if (!this.Contains(this.next_seq) && !this.event_packets_available.WaitOne(timeout, false))
     return null;
   }
   lock(this.packets) 
   {
    packet = packets[next_seq];
    this.packets.Remove(this.next_seq);
    // The sum is computed as long, and the mask wraps it to 32 bits, e.g. 4294967000 + 500 gives
    // 204.
    this.next_seq = (uint)((packet.SequenceNumber + packet.Data.Length) & UInt32.MaxValue);
    // SYN takes one sequence number, so a SYN at 999 with no data leads to 1000.
    if ((packet.Flags & TcpPacket.FLAG_SYN) != 0)
     this.next_seq = this.next_seq + 1;
    this.lastpacket = packet;
   }
   return packet;
  }
  
  /// <summary>
  /// packetid names the sequence to fetch on entry and holds the following one on return, so
  /// repeated calls with the same variable walk the stream.
  /// </summary>
  public TcpPacket GetNextPacket(int timeout, ref uint packetid)
  {
   TcpPacket packet;
   // The named sequence becomes the expected one before waiting, so NewPacket signals its arrival.
   this.next_seq = packetid;
   if (!this.Contains(packetid))
   {
    this.event_packets_available.Reset();
    if (!this.Contains(packetid) && !this.event_packets_available.WaitOne(timeout, false))
     return null;
   }
   lock(this.packets) 
   {
    packet = packets[this.next_seq];
    this.packets.Remove(this.next_seq);
    this.next_seq = (uint)((packet.SequenceNumber + packet.Data.Length) & UInt32.MaxValue);
    if ((packet.Flags & TcpPacket.FLAG_SYN) != 0)
     this.next_seq = this.next_seq + 1;
    packetid = this.next_seq;
    this.lastpacket = packet;
   }
   return packet;
  }
 }
}
