using System;
using System.Threading;

namespace WinPCapDotNetClient
{
 /// <summary>
 /// Lists the capture adapters, then sniffs one TCP connection on the adapter and default filter given
 /// on the command line (lo and "ip and tcp" by default) until Enter is pressed.
 /// </summary>
 public class Program
 {
  private static volatile bool running = true;

  public static void Main(string[] args)
  {
   foreach (WinPCap.DeviceInfo device in WinPCap.FindAllDevices())
    Console.WriteLine("Adapter: {0}", device.name);
   string device_name = args.Length > 0 ? args[0] : "lo";
   string filter = args.Length > 1 ? args[1] : "ip and tcp";
   TcpSniffer sniffer = new TcpSniffer(device_name, 10, filter);
   sniffer.OnDisconnect += delegate { Console.WriteLine("Disconnected"); };
   sniffer.OnError += delegate(Exception ex) { Console.WriteLine("Error: " + ex.Message); };
   sniffer.Start();
   Console.WriteLine("Sniffing {0} with filter \"{1}\"; press Enter to stop.", device_name, filter);
   Thread printer = new Thread(delegate()
   {
    while (running)
    {
     TcpPacket packet = sniffer.GetNextPacket(200);
     if (packet != null)
      Console.WriteLine(packet);
    }
   });
   printer.Start();
   Console.ReadLine();
   running = false;
   printer.Join();
   sniffer.Stop();
  }
 }
}
