/*
 * Wraps wpcap.dll through P/Invoke: listing capture devices, opening one, reading packets and
 * installing compiled filter expressions. The constructor probes for the library by calling
 * pcap_freealldevs with a null list and records in WinPCapInstalled whether loading threw
 * DllNotFoundException. OpenDevice must succeed before GetNextPacket, GetError or Filter is used,
 * since they all pass the stored Device handle to the library. Failures reported by the library
 * are thrown as ApplicationException carrying its error text.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Collections.ObjectModel;
using System.Text;

namespace WinPCapDotNetClient
{
 public class WinPCap
 {
  public static Collection<DeviceInfo> FindAllDevices()
  {
    IntPtr alldevs;
    StringBuilder errbuf = new StringBuilder(256);
    // A nonzero result means failure, with the message written into errbuf.
    bool result = (pcap_findalldevs_ex("rpcap://", IntPtr.Zero, out alldevs, errbuf) == 0);
    if (!result)
      throw new ApplicationException("pcap_findalldevs_ex error: " + errbuf);
    Collection<DeviceInfo> res = new Collection<DeviceInfo>();
    try
    {
      IntPtr devptr = alldevs;
      while (true)
      {
        pcap_if dev = new pcap_if();
        // Copies each native list node into a managed pcap_if; the loop ends at the node whose
        // next pointer is zero.
        Marshal.PtrToStructure(devptr, dev);
        devptr = (IntPtr)((long)devptr + Marshal.SizeOf(dev));
        res.Add(new DeviceInfo(dev.name, dev.description));
        if (dev.next == IntPtr.Zero)
          break;
        else
          devptr = dev.next;
      }
    }
    finally
    {
      // The native list is freed even if marshalling throws, and errors from freeing are ignored.
      try { pcap_freealldevs(alldevs); } catch {}
      alldevs = IntPtr.Zero;
    }
    return res;
  }

  public class DeviceInfo 
  {
    public string name;
    public string description;
    public DeviceInfo(string name, string description)
    {
      this.name = name;
      this.description = description;
    }
    public override string ToString()
    {
      // Shows the readable description when there is one, else the device name.
      return string.IsNullOrEmpty(description) ? name : description;
    }
  }

  [DllImport("wpcap.dll")]
  private static extern int pcap_findalldevs_ex(string source, IntPtr auth, out IntPtr alldevs, StringBuilder errbuf);

  [DllImport("wpcap.dll")]
  private static extern void pcap_freealldevs(IntPtr alldevs);

  /// <summary>
  /// Fields follow the native structure order for sequential layout; the strings are marshalled
  /// from ANSI character pointers.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  private class pcap_if
  {
    public IntPtr next;
    public string name;
    public string description;
    public IntPtr addresses;
    public uint flags;
  }

  [DllImport("wpcap.dll")]
  private static extern IntPtr pcap_open(string source, int snaplen, int flags, int read_timeout, IntPtr auth, StringBuilder errbuf);

  public void OpenDevice(string name, int snaplen, OpenFlags flags, int read_timeout)
  {
    StringBuilder errbuf = new StringBuilder(256);
    IntPtr ptr = pcap_open(name, snaplen, (int)flags, read_timeout, IntPtr.Zero, errbuf);
    // A non-empty errbuf also counts as failure, even when a handle came back.
    if (ptr == IntPtr.Zero || errbuf.Length > 0)
      throw new ApplicationException("pcap_open error: " + errbuf);
    this.Device = ptr;
  }

  [DllImport("wpcap.dll")]
  private static extern int pcap_next_ex(IntPtr device_ptr, out IntPtr pkt_header, out IntPtr pkt_data);

  [StructLayout(LayoutKind.Sequential)]
  private class pcap_pkthdr
  {
    public uint tv_sec;
    public uint tv_usec;
    public uint caplen;
    public uint len;
  }

  /// <summary>
  /// Skips data_offset leading bytes of each frame and copies the rest to the start of buf. Returns
  /// -1 on a read timeout or when the frame is no longer than the offset, and throws on a negative
  /// library result.
  /// </summary>
  public int GetNextPacket(int data_offset, byte[] buf)
  {
   IntPtr header_ptr;
   IntPtr data_ptr;
   int res = pcap_next_ex(this.Device, out header_ptr, out data_ptr);
   if (res < 0)
    throw new ApplicationException("pcap_next_ex error: " + GetError());
   if (res == 0)
    return -1;
   
   pcap_pkthdr header = new pcap_pkthdr();
   Marshal.PtrToStructure(header_ptr, header);
   Marshal.DestroyStructure(header_ptr, typeof(pcap_pkthdr));
   // Only caplen bytes were captured, e.g. caplen 74 with offset 14 copies 60 bytes, so buf must
   // hold at least that many.
   int buffer_len = ((int)header.caplen) - data_offset;
   if (buffer_len < 1)
    return -1;
   Marshal.Copy(new IntPtr(data_ptr.ToInt64() + data_offset), buf, 0, buffer_len);
   return buffer_len;
  }


  /// <summary>
  /// Bit values combined and passed as an int to pcap_open.
  /// </summary>
  [Flags]
  public enum OpenFlags
  {
    PCAP_OPENFLAG_PROMISCUOUS = 1,
    PCAP_OPENFLAG_DATATX_UDP = 2,
    PCAP_OPENFLAG_NOCAPTURE_RPCAP = 4,
  }  

  [DllImport("wpcap.dll")]
  private static extern IntPtr pcap_geterr(IntPtr device_ptr);

  public string GetError()
  {
    // pcap_geterr gives a pointer to the device's last error text, read as ANSI.
    return Marshal.PtrToStringAnsi(pcap_geterr(this.Device));
  }  

  [DllImport("wpcap.dll")]
  private static extern int pcap_compile(IntPtr device_ptr, IntPtr fp, string str, int optimize, uint netmask);

  [DllImport("wpcap.dll")]
  private static extern int pcap_setfilter(IntPtr device_ptr, IntPtr fp);

  [DllImport("wpcap.dll")]
  private static extern void pcap_freecode(IntPtr fp);

  protected IntPtr device;
  protected string filter;
  [Browsable(false)]
  public IntPtr Device { get { return this.device; } protected set { this.device = value; } }
  public string Filter
  {
    get { return this.filter; }
    set
    {
      // Setting the same string again skips compiling and installing it.
      if (this.filter == value)
        return;
      // A bpf_program is a length and a pointer to the compiled code.
      IntPtr fp = Marshal.AllocCoTaskMem(IntPtr.Size * 2);
      // Compiles with optimization and an all-ones netmask, then installs the program on the open
      // device, which keeps its own copy, so the compiled code and fp are freed after.
      if (pcap_compile(this.Device, fp, value, 1, 0xFFFFFFFF) != 0)
      {
        Marshal.FreeCoTaskMem(fp);
        throw new ApplicationException("pcap_compile error: " + GetError() + "\nFilter: " + value);
      }
      int res = pcap_setfilter(this.Device, fp);
      pcap_freecode(fp);
      Marshal.FreeCoTaskMem(fp);
      if (res != 0)
        throw new ApplicationException("pcap_setfilter error: " + GetError() + "\nFilter: " + value);
      this.filter = value;
    }
  }
  
  
  /// <summary>
  /// Set by the constructor; callers check it before opening or capturing.
  /// </summary>
  public bool WinPCapInstalled;
  public bool Installed()
  {
   return this.WinPCapInstalled;
  }
  public WinPCap()
  {
   this.WinPCapInstalled = true;
   try
   {
    // A call with a null list only forces the library to load; if it cannot be found the call
    // throws DllNotFoundException.
    pcap_freealldevs(IntPtr.Zero);
   }
   catch (DllNotFoundException)
   {
    this.WinPCapInstalled = false;
   }
  }
 }
}
