/*
 * Collects a Windows machine's identity and IPv4 network state into one ComputerData snapshot, and
 * picks a primary IPv4 address. Read gets the OS name and build from the registry, usable
 * addresses from the .NET interface list, default and split-default routes from Native.Routes, and
 * join state and domain from netapi32, then passes addresses and routes to Select. A failed
 * interface, route or join query does not stop the read; it adds a short tag to Limitations
 * instead. Native wraps the iphlpapi and netapi32 calls and frees each buffer it receives in a
 * finally block.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace PortalLocalInfo;

public sealed record ComputerData(int SchemaVersion,string ComputerName,string WindowsCaption,string WindowsVersion,string OsBuild,string Architecture,string Domain,string JoinState,string PrimaryIpv4,string PrimarySelection,Address[] Interfaces,Route[] Routes,DateTimeOffset CollectedAt,string CollectorVersion,string[] Limitations);
static public class ComputerReader
{
    static public bool Usable(string ip)
    {
        if(!IPAddress.TryParse(ip,out var a)||a.AddressFamily!=AddressFamily.InterNetwork)return false;
        var b=a.GetAddressBytes();return b[0]>0&&b[0]!=127&&b[0]<224&&(b[0]!=169||b[1]!=254);
    }
    static public (string?ip,string selection) Select(Address[] addresses,Route[] routes)
    {
        var split=routes.Where(r=>r.Prefix is"0.0.0.0/1"or"128.0.0.0/1").GroupBy(r=>r.InterfaceIndex).Where(g=>g.Select(r=>r.Prefix).Distinct().Count()==2).Select(g=>g.Key).ToHashSet();
        // Each candidate's interface must hold a usable address. Split interfaces sort ahead of
        // plain default routes whatever their metrics, and ties are then broken by route metric
        // plus interface metric, summed as ulong so two large uint values cannot wrap.
        var candidates=routes.Where(r=>(r.Prefix=="0.0.0.0/0"||split.Contains(r.InterfaceIndex))&&addresses.Any(a=>a.InterfaceIndex==r.InterfaceIndex&&Usable(a.Ipv4))).OrderBy(r=>split.Contains(r.InterfaceIndex)?0:1).ThenBy(r=>(ulong)r.RouteMetric+r.InterfaceMetric).ToArray();
        if(candidates.Length==0)return(null,"no-default-route");
        // Ties count interfaces rather than routes, so a split interface's two equal /1 routes
        // give one index. Example: default routes on interfaces 5 and 9 that both total 35 give
        // two indexes, and the result is ambiguous.
        var first=candidates[0];var tied=candidates.Where(r=>split.Contains(r.InterfaceIndex)==split.Contains(first.InterfaceIndex)&&(ulong)r.RouteMetric+r.InterfaceMetric==(ulong)first.RouteMetric+first.InterfaceMetric).Select(r=>r.InterfaceIndex).Distinct().ToArray();
        var addr=addresses.Where(a=>a.InterfaceIndex==first.InterfaceIndex&&Usable(a.Ipv4)).Select(a=>a.Ipv4).Distinct().ToArray();
        // A winning interface with two distinct usable addresses is also reported as ambiguous.
        return tied.Length==1&&addr.Length==1?(addr[0],split.Contains(first.InterfaceIndex)?"vpn-split-default":"lowest-default-route-metric"):(null,"ambiguous");
    }
    static public ComputerData Read()
    {
        if(!OperatingSystem.IsWindows())throw new InvalidOperationException("unsupported");
        var limits=new List<string>();
        using var key=Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion")??throw new InvalidOperationException("os-unavailable");
        string Value(string name)=>key.GetValue(name)?.ToString()??"";
        // For build 22000 and above, Windows 10 in the caption becomes Windows 11; a build that
        // doesn't parse leaves the caption as read.
        var build=Value("CurrentBuildNumber");var caption=Value("ProductName");if(int.TryParse(build,out var b)&&b>=22000)caption=caption.Replace("Windows 10","Windows 11",StringComparison.Ordinal);
        var addresses=new List<Address>();
        foreach(var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if(nic.OperationalStatus!=OperationalStatus.Up||nic.NetworkInterfaceType==NetworkInterfaceType.Loopback||!nic.Supports(NetworkInterfaceComponent.IPv4))continue;
            try
            {
            // The IPv4 interface index is the key that matches these addresses to route rows, so a
            // NIC without IPv4 properties is skipped.
            var props=nic.GetIPProperties();var idx=props.GetIPv4Properties()?.Index;if(idx is null)continue;
            foreach(var ua in props.UnicastAddresses.Where(a=>a.Address.AddressFamily==AddressFamily.InterNetwork&&Usable(a.Address.ToString())))
                addresses.Add(new(idx.Value,nic.Name,nic.NetworkInterfaceType.ToString(),ua.Address.ToString()));
            }catch(NetworkInformationException){limits.Add("interface-query-incomplete");}
        }
        // Any failure in Native.Routes, including the row-count bound or an index overflow, leaves
        // no routes, so Select returns no-default-route.
        Route[] routes;try{routes=Native.Routes();}catch{routes=[];limits.Add("route-query-unavailable");}
        var (ip,selection)=Select(addresses.ToArray(),routes);
        string?domain=null;string join="unknown";
        // Only a zero return makes the name buffer ours, and the finally block frees it then.
        if(Native.NetGetJoinInformation(null,out var ptr,out var state)==0){try
        {
            join=state switch{3=>"domain",2=>"workgroup",1=>"unjoined",_=>"unknown"};
            // A domain member reports its DNS domain name if DsRole gives one; otherwise the join
            // buffer's name is used and the fallback is recorded.
            if(state==3){domain=Native.DnsDomain();if(domain is null){domain=Marshal.PtrToStringUni(ptr);limits.Add("domain-dns-unavailable-netbios-fallback");}}
        }finally{Native.NetApiBufferFree(ptr);}}else limits.Add("join-query-unavailable");
        // A missing DisplayVersion or UBR reads as empty, so OsBuild can end in a bare dot.
        return new(1,Environment.MachineName,caption,Value("DisplayVersion"),build+"."+Value("UBR"),Environment.Is64BitOperatingSystem?"64-bit":"32-bit",domain,join,ip,selection,addresses.ToArray(),routes,DateTimeOffset.UtcNow,"0.1.0-on-demand",limits.Distinct().ToArray());
    }

}
static class Native
{
    /// <summary>
    /// Maps only the needed fields of a 104-byte forwarding row at fixed offsets; Destination and
    /// Hop keep the bytes as stored.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size=104)]struct Forward{[FieldOffset(8)]public uint Index;[FieldOffset(12)]public ushort Family;[FieldOffset(16)]public uint Destination;[FieldOffset(40)]public byte Length;[FieldOffset(44)]public ushort HopFamily;[FieldOffset(48)]public uint Hop;[FieldOffset(76)]public uint ValidLifetime;[FieldOffset(84)]public uint Metric;}
    /// <summary>
    /// A 168-byte interface row, read for its metric, its connected flag and its default-route
    /// switch.
    /// </summary>
    [StructLayout(LayoutKind.Explicit,Size=168)]struct Interface{[FieldOffset(0)]public ushort Family;[FieldOffset(16)]public uint Index;[FieldOffset(148)]public uint Metric;[FieldOffset(156)]public byte Connected;[FieldOffset(166)]public byte DisableDefaultRoutes;}
    [DllImport("iphlpapi.dll")]static extern uint GetIpForwardTable2(ushort family,out IntPtr table);
    [DllImport("iphlpapi.dll")]static extern void FreeMibTable(IntPtr table);
    [DllImport("iphlpapi.dll")]static extern void InitializeIpInterfaceEntry(ref Interface row);
    [DllImport("iphlpapi.dll")]static extern uint GetIpInterfaceEntry(ref Interface row);
    [DllImport("netapi32.dll",CharSet=CharSet.Unicode)]internal static extern uint NetGetJoinInformation(string? server,out IntPtr name,out int state);
    [DllImport("netapi32.dll")]internal static extern uint NetApiBufferFree(IntPtr buffer);
    [DllImport("netapi32.dll",CharSet=CharSet.Unicode)]static extern uint DsRoleGetPrimaryDomainInformation(string? server,int level,out IntPtr data);
    [DllImport("netapi32.dll")]static extern void DsRoleFreeMemory(IntPtr data);
    [StructLayout(LayoutKind.Sequential)]struct PrimaryDomain{public uint Role;public uint Flags;public IntPtr Flat;public IntPtr Dns;public IntPtr Forest;public Guid Id;}
    internal static string? DnsDomain()
    {
        if(DsRoleGetPrimaryDomainInformation(null,1,out var ptr)!=0)return null;
        try
        {
            var value=Marshal.PtrToStructure<PrimaryDomain>(ptr);
            // Roles 1 and 3 to 5 are a member workstation, a member server and domain controllers;
            // standalone roles give null, so the caller falls back.
            return value.Role is 1 or >=3 and <=5 ? Marshal.PtrToStringUni(value.Dns) : null;
        }
        finally{DsRoleFreeMemory(ptr);}
    }
    internal static Route[] Routes()
    {
        const int afInet=2,rowSize=104,headerSize=8;
        if(GetIpForwardTable2(afInet,out var ptr)!=0)throw new InvalidOperationException("route-query-unavailable");
        try
        {
            // The table begins with a 32-bit row count, and rows start 8 bytes in; a count outside
            // 0 to 4096 is refused before any row is read.
            var count=Marshal.ReadInt32(ptr);if(count<0||count>4096)throw new InvalidOperationException("route-bound");
            var result=new List<Route>();
            for(var i=0;i<count;i++)
            {
                var row=Marshal.PtrToStructure<Forward>(IntPtr.Add(ptr,headerSize+i*rowSize));
                // Keeps only IPv4 rows with a nonzero valid lifetime and a prefix length of 0 or
                // 1.
                if(row.Family!=afInet||row.HopFamily!=afInet||row.ValidLifetime==0||row.Length>1)continue;
                // On a little-endian host, GetBytes returns the bytes in their memory order, which
                // is the order IPAddress expects.
                var destination=new IPAddress(BitConverter.GetBytes(row.Destination)).ToString();
                if(!(row.Length==0&&destination=="0.0.0.0"||row.Length==1&&destination is "0.0.0.0"or"128.0.0.0"))continue;
                var nic=new Interface();InitializeIpInterfaceEntry(ref nic);nic.Family=afInet;nic.Index=row.Index;
                // Defaults are set before family and index are filled for the lookup; routes on
                // disconnected interfaces, or on ones with default routes disabled, are dropped.
                if(GetIpInterfaceEntry(ref nic)!=0||nic.Connected==0||nic.DisableDefaultRoutes!=0)continue;
                // The checked cast throws for an index above int.MaxValue, which ends the whole
                // route read.
                result.Add(new(checked((int)row.Index),destination+"/"+row.Length,row.Metric,nic.Metric,new IPAddress(BitConverter.GetBytes(row.Hop)).ToString()));
            }
            return result.ToArray();
        }
        finally{FreeMibTable(ptr);}
    }
}
