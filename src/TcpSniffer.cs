using System;
using System.Threading;
using System.Net.Sockets;

namespace WinPCapDotNetClient
{
 /// <summary>
 /// Simply Captures TCP packets with WinPCap driver, puts them in a queue, filters a single
 /// tcp stream, and a range of sequence numbers.
 /// Sniffers object should be created only when the user is sure that WinPCap is installed.
 /// Usage: Create sniffer and call Start, it captures packets in a thread. 
 /// All the captured packets will be added to a TcpPacketsQueue object.
 /// Use GetNextPacket method to get a packet (possibly with timeout) 
 /// Use NoPackets property to detect if there are more packets.
 /// Use FilterSingle function to filter the packets added to the queue to a narrow profile.
 /// </summary>
 
 public class TcpSniffer
 {
  /// <summary>
  /// Both the snapshot length and the read buffer, so a full captured frame always fits.
  /// </summary>
  private const int CAPTURE_BUFFER_LENGTH = 65535;
  public event OnErrorDelegate OnError;
  public delegate void OnErrorDelegate(Exception ex);
  public event OnEventDelegate OnDisconnect;
  public delegate void OnEventDelegate();
  
  public bool NoPackets { get { return this.queue.IsEmpty; } }
  private bool is_running = false;
  public bool IsRunning { get { return this.is_running; } protected set { this.is_running = value; } }
  public string Filter { get { return this.pcap.Filter; } }
  WinPCap pcap;
  TcpPacketsQueue queue;
  Thread thread;
  int read_sleep;
  string default_filter;
  bool default_filter_applied;
  
  public TcpSniffer(string device_name, int read_sleep, string default_filter, bool promisc) {
   this.pcap = new WinPCap();
   // A read timeout of -1 is passed straight to the driver; an empty read is handled by sleeping
   // read_sleep in the capture loop.
   this.pcap.OpenDevice(device_name, CAPTURE_BUFFER_LENGTH, promisc?WinPCap.OpenFlags.PCAP_OPENFLAG_PROMISCUOUS:0, -1);
   this.read_sleep = read_sleep;
   this.queue = new TcpPacketsQueue();
   this.default_filter = default_filter;
  }
  public TcpSniffer(string device_name, int read_sleep, string default_filter): this(device_name, read_sleep, default_filter, true)
  { 
  }
  public void Start()
  {
   // Restarting stops any running capture thread first so two threads never read the same device.
   if (this.thread != null)
    Stop();
   Reset();
   this.thread = new Thread(SnifferThread);
   this.thread.Start();
  }
  
  public void Stop()
  {
   if (this.IsRunning)
   {
    this.IsRunning = false;
    // Gives the capture loop time to see IsRunning false before the thread is aborted.
    Thread.Sleep(500);
   }
   Thread old_thread = this.thread;
   if (old_thread != null)
   {
    old_thread.Abort();
    // Waits for the thread's finally block, which would otherwise clear a capture started after it.
    old_thread.Join();
   }
   this.thread = null;
   Reset();
  }
  public void Reset()
  {
   this.queue.Reset();
   this.pcap.Filter = this.default_filter;
   this.default_filter_applied = true;
  }
  
  private void SnifferThread()
  {
   if (!this.pcap.WinPCapInstalled)
    return;

   try
   {
    byte[] buf = new byte[CAPTURE_BUFFER_LENGTH];
    IsRunning = true;
    
    while(IsRunning) 
    {
     // Offset 14 skips an Ethernet II header, so buf starts at the IPv4 header.
     int len = this.pcap.GetNextPacket(14, buf);
     if (len < 1) 
     {
      Thread.Sleep(this.read_sleep);
      continue;
     }
     TcpPacket packet = new TcpPacket();
     int size = packet.Parse(buf, len);
     // A frame that does not parse ends the loop and is reported through OnError.
     if (size < 1)
      throw new ApplicationException("Invalid TCP packet received");
     
     // A reset ends the tracked connection: listeners are told, the queue is cleared and the
     // default filter restored.
     if ((packet.Flags & TcpPacket.FLAG_RST) != 0)
     {
      if (OnDisconnect != null)
       OnDisconnect();
      Reset();
     }
     else
     {
     // After a Reset, the first packet captured picks the connection the filter narrows to.
     if (this.default_filter_applied)
     {
      FilterSingle(packet);
      this.default_filter_applied = false;
     }
     this.queue.NewPacket(packet);
      
     }
    }    
   }
   catch (ThreadAbortException)
   {
   }
   catch (Exception ex)
   {
    if (OnError != null)
     OnError(ex);
   }
   finally
   {
    // Whatever ended the loop, the sniffer is left stopped with an empty queue and the default
    // filter.
    this.IsRunning = false;
    this.thread = null;
    Reset();
   }
  }
  
  public TcpPacket GetNextPacket(int timeout)
  {
   return this.queue.GetNextPacket(timeout);
  }
  public TcpPacket GetNextPacket(int timeout, ref uint packetid)
  {
   return this.queue.GetNextPacket(timeout, ref packetid);
  }
  
  public void FilterSingle(TcpPacket packet)
  {
   FilterSingle(packet, false, false);
  }
  public void FilterSingle(TcpPacket packet, bool withclient)
  {
   FilterSingle(packet, withclient, false);
  }
  /// <summary>
  /// forward matches packets going the way packet went, reverse those coming back; withclient takes
  /// both and overrides outgoing.
  /// </summary>
  public void FilterSingle(TcpPacket packet, bool withclient, bool outgoing)
  {
   if (!this.pcap.WinPCapInstalled)
    return;
   System.Text.StringBuilder sb = new System.Text.StringBuilder("tcp");
   System.Text.StringBuilder forward = new System.Text.StringBuilder("");
   System.Text.StringBuilder reverse = new System.Text.StringBuilder("");
   
   forward.AppendFormat("(src port {0}) && (src host {1}) && (dst port {2}) && (dst host {3})", packet.SourcePort, packet.SourceIP, packet.DestinationPort, packet.DestinationIP);
   reverse.AppendFormat("(dst port {0}) && (dst host {1}) && (src port {2}) && (src host {3})", packet.SourcePort, packet.SourceIP, packet.DestinationPort, packet.DestinationIP);
   if (withclient)
   {
    sb.AppendFormat(" && (({0}) || ({1}))", forward.ToString(), reverse.ToString());
   }
   else if (outgoing)
   {
    sb.AppendFormat(" && {0}", reverse.ToString());
   }
   else
   {
    sb.AppendFormat(" && {0}", forward.ToString());
   }
   this.pcap.Filter = sb.ToString();
   // Clears the flag so the capture loop does not replace this filter with one built from its next
   // packet.
   this.default_filter_applied = false;
  }
  
  public void FilterSingleOut(TcpPacket packet)
  {
   FilterSingle(packet, false, true);
  }
 }
}
