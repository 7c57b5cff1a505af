/*
 * Exercises WinPCap and TcpSniffer against real traffic on the loopback adapter, plus one
 * filter-string check that needs no traffic. Each capturing test opens a listener or receiver on a
 * port chosen by the OS and builds a capture filter naming that port, so other loopback traffic
 * cannot reach it. It then produces connections or datagrams with ordinary sockets and checks the
 * frames, packets or events that come back. Waits use multi-second timeouts because captured
 * frames arrive asynchronously.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace WinPCapDotNetClient
{
 /// <summary>
 /// Captures on the loopback adapter lo (needs root); each test's filter names its own listener's port.
 /// </summary>
 public class CaptureTests
 {
  private static TcpListener Listen()
  {
   // Port 0 lets the OS pick a free port, so repeated runs do not collide; Port reads the chosen
   // number back.
   TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
   listener.Start();
   return listener;
  }

  private static int Port(TcpListener listener)
  {
   return ((IPEndPoint)listener.LocalEndpoint).Port;
  }

  private static WinPCap Open(string filter)
  {
   WinPCap pcap = new WinPCap();
   pcap.OpenDevice("lo", 65535, WinPCap.OpenFlags.PCAP_OPENFLAG_PROMISCUOUS, -1);
   pcap.Filter = filter;
   return pcap;
  }

  [Fact]
  public void FindAllDevicesListsLoopback()
  {
   Assert.Contains(WinPCap.FindAllDevices(), device => device.name == "lo");
  }

  [Fact]
  public void WinPCapReadsAFrameThroughItsFilter()
  {
   TcpListener listener = Listen();
   WinPCap pcap = Open("tcp port " + Port(listener));
   new TcpClient("127.0.0.1", Port(listener)).Close();
   byte[] buf = new byte[65535];
   int len = -1;
   // Polls up to 250 times with 20 ms sleeps, about 5 seconds, until a read returns at least one
   // byte. The filter matches both directions, so the first frame is the client's SYN, whose
   // destination port is the listener's.
   for (int i = 0; i < 250 && len < 1; i++, Thread.Sleep(20))
    len = pcap.GetNextPacket(14, buf);
   TcpPacket packet = new TcpPacket();
   Assert.True(packet.Parse(buf, len) > 0);
   Assert.Equal(Port(listener), packet.DestinationPort);
   listener.Stop();
  }

  [Fact]
  public void WinPCapReadsNothingAndRejectsBadFiltersAndAdapters()
  {
   TcpListener listener = Listen();
   WinPCap pcap = Open("tcp port " + Port(listener));
   int len = 0;
   // The read runs on a background thread so that a read that never returned could not keep the
   // test process alive; with no traffic on the port it has to come back with -1 within 5 seconds.
   Thread read = new Thread(() => len = pcap.GetNextPacket(14, new byte[65535]));
   read.IsBackground = true;
   read.Start();
   Assert.True(read.Join(5000));
   Assert.Equal(-1, len);
   // A filter that fails to compile and an adapter name that does not exist both surface as
   // ApplicationException, told apart by their message prefixes.
   Assert.Contains("pcap_compile error", Assert.Throws<ApplicationException>(() => pcap.Filter = "tcp port (").Message);
   Assert.Contains("pcap_open error", Assert.Throws<ApplicationException>(() => new WinPCap().OpenDevice("nosuchadapter0", 65535, 0, -1)).Message);
   listener.Stop();
  }

  [Fact]
  public void SnifferReturnsOneConnectionsPacketsInOrder()
  {
   TcpListener listener = Listen();
   TcpSniffer sniffer = new TcpSniffer("lo", 10, "tcp port " + Port(listener));
   sniffer.Start();
   TcpClient client = new TcpClient();
   // Nagle is off and the writes are 100 ms apart, but the stack may still split or join segments,
   // so the loop below gathers payload until all ten bytes are seen.
   client.NoDelay = true;
   client.Connect(IPAddress.Loopback, Port(listener));
   TcpClient server = listener.AcceptTcpClient();
   client.GetStream().Write(Encoding.ASCII.GetBytes("hello"), 0, 5);
   Thread.Sleep(100);
   client.GetStream().Write(Encoding.ASCII.GetBytes("world"), 0, 5);
   int client_port = ((IPEndPoint)client.Client.LocalEndPoint).Port;
   TcpPacket packet = sniffer.GetNextPacket(5000);
   // The sniffer's first packet is the bare SYN, and every later one must come from the client's
   // port. Afterwards Filter has been narrowed to that single client-to-server direction.
   Assert.Equal(TcpPacket.FLAG_SYN, packet.Flags);
   string payload = "";
   while (payload.Length < 10)
   {
    packet = sniffer.GetNextPacket(5000);
    Assert.Equal(client_port, packet.SourcePort);
    payload += Encoding.ASCII.GetString(packet.Data);
   }
   Assert.Equal("helloworld", payload);
   Assert.Equal(string.Format("tcp && (src port {0}) && (src host 127.0.0.1) && (dst port {1}) && (dst host 127.0.0.1)", client_port, Port(listener)), sniffer.Filter);
   sniffer.Stop();
   client.Close();
   server.Close();
   listener.Stop();
  }

  [Fact]
  public void SnifferFiltersBothDirectionsOrTheReverseOne()
  {
   TcpSniffer sniffer = new TcpSniffer("lo", 10, "tcp port 9");
   TcpPacket packet = PacketTests.Packet(TcpPacket.FLAG_ACK, 1, 0);
   sniffer.FilterSingle(packet, true);
   Assert.Equal("tcp && (((src port 8080) && (src host 127.0.0.1) && (dst port 443) && (dst host 127.0.0.2)) || ((dst port 8080) && (dst host 127.0.0.1) && (src port 443) && (src host 127.0.0.2)))", sniffer.Filter);
   sniffer.FilterSingleOut(packet);
   Assert.Equal("tcp && (dst port 8080) && (dst host 127.0.0.1) && (src port 443) && (src host 127.0.0.2)", sniffer.Filter);
  }

  [Fact]
  public void SnifferReportsAResetAndStops()
  {
   TcpListener listener = Listen();
   TcpSniffer sniffer = new TcpSniffer("lo", 10, "tcp port " + Port(listener));
   ManualResetEvent disconnected = new ManualResetEvent(false);
   sniffer.OnDisconnect += delegate { disconnected.Set(); };
   sniffer.Start();
   TcpClient client = new TcpClient("127.0.0.1", Port(listener));
   TcpClient server = listener.AcceptTcpClient();
   // Linger on with a zero timeout makes Close send a RST instead of a FIN. The disconnect event
   // fires, yet the sniffer keeps running until Stop is called.
   client.LingerState = new LingerOption(true, 0);
   client.Close();
   Assert.True(disconnected.WaitOne(5000));
   Assert.True(sniffer.IsRunning);
   sniffer.Stop();
   Assert.False(sniffer.IsRunning);
   server.Close();
   listener.Stop();
  }

  [Fact]
  public void SnifferReportsAFrameThatDoesNotParseAndEnds()
  {
   // The bound receiver gives the datagram a real destination port to name in the filter. The
   // sniffer cannot parse the UDP frame as TCP, reports it through OnError and then stops by
   // itself; the loop below waits up to 2 seconds for that.
   UdpClient receiver = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
   int port = ((IPEndPoint)receiver.Client.LocalEndPoint).Port;
   TcpSniffer sniffer = new TcpSniffer("lo", 10, "udp port " + port);
   Exception error = null;
   ManualResetEvent failed = new ManualResetEvent(false);
   sniffer.OnError += delegate(Exception ex) { error = ex; failed.Set(); };
   sniffer.Start();
   new UdpClient().Send(new byte[] { 1, 2, 3 }, 3, new IPEndPoint(IPAddress.Loopback, port));
   Assert.True(failed.WaitOne(5000));
   Assert.Contains("non TCP", error.Message);
   for (int i = 0; i < 100 && sniffer.IsRunning; i++)
    Thread.Sleep(20);
   Assert.False(sniffer.IsRunning);
   receiver.Close();
  }
 }
}
