/*
 * Gathers Office products, the CPU name, installed memory, C: drive totals and last boot time,
 * with each reader running on its own worker thread. ReadWith starts all four readers together and
 * waits until either all of them finish or the time budget runs out. A reader that is still
 * running at that point is reported as "timeout", and one that faulted is reported as "readError".
 * Each placeholder result keeps the source label of the real reader.
 */
using Microsoft.Win32;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
namespace PortalLocalInfo;
public static class ExtraReader{
/// <summary>
/// BudgetMs is one overall wait shared by all four readers, not a limit for each one.
/// </summary>
public const int BudgetMs=2500;[DllImport("kernel32.dll",SetLastError=true)]static extern bool GetPhysicallyInstalledSystemMemory(out ulong memoryInKilobytes);[DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern bool GetDiskFreeSpaceEx(string? root,out ulong available,out ulong total,out ulong free);[DllImport("kernel32.dll",CharSet=CharSet.Unicode)]static extern uint GetDriveType(string? root);
public static async Task<ExtraInfo> Read()=>await ReadWith(OfficeReader.Read,Hardware,Storage,Boot,BudgetMs);
/// <summary>
/// The faulted-only continuation reads t.Exception, so a reader that throws after the wait is
/// abandoned does not raise an unobserved task exception. Readers that are still running keep
/// going, but their results are discarded. For example, with a 2500 ms budget, a boot read that
/// takes 3000 ms comes back as "timeout".
/// </summary>
public static async Task<ExtraInfo> ReadWith(Func<OfficeResult> office,Func<HardwareResult> hardware,Func<StorageResult> storage,Func<BootResult> boot,int budget){var a=Task.Run(office);var b=Task.Run(hardware);var c=Task.Run(storage);var d=Task.Run(boot);var work=Task.WhenAll(a,b,c,d);_=work.ContinueWith(t=>_=t.Exception,TaskContinuationOptions.OnlyOnFaulted);await Task.WhenAny(work,Task.Delay(budget));return new ExtraInfo(1,a.IsCompletedSuccessfully?a.Result:new OfficeResult(a.IsCompleted?"readError":"timeout",[],[]),b.IsCompletedSuccessfully?b.Result:new HardwareResult(new(b.IsCompleted?"readError":"timeout",null,"cpu-registry"),new(b.IsCompleted?"readError":"timeout",null,"GetPhysicallyInstalledSystemMemory")),c.IsCompletedSuccessfully?c.Result:new StorageResult(c.IsCompleted?"readError":"timeout",null,null,"C:GetDiskFreeSpaceEx"),d.IsCompletedSuccessfully?d.Result:new BootResult(d.IsCompleted?"readError":"timeout",null,null,"Win32_OperatingSystem.LastBootUpTime"));}
/// <summary>
/// The CPU name is accepted only when it is non-empty and at most 256 characters; otherwise it is
/// reported as "unknown". Memory comes back in kilobytes and is multiplied by 1024 under checked
/// arithmetic, so 16777216 KB becomes 17179869184 bytes. A zero value, a failed call or an overflow
/// all produce "readError".
/// </summary>
static HardwareResult Hardware(){Measure<string?> cpu;try{using var key=Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0");string? value=key?.GetValue("ProcessorNameString")?.ToString()?.Trim();bool ok=!string.IsNullOrEmpty(value)&&value.Length<=256;cpu=new(ok?"ok":"unknown",ok?value:null,"cpu-registry");}catch{cpu=new("readError",null,"cpu-registry");}try{if(!GetPhysicallyInstalledSystemMemory(out ulong kb)||kb==0)throw new InvalidDataException();var mem=new Measure<ulong?>("ok",checked(kb*1024),"GetPhysicallyInstalledSystemMemory");return new HardwareResult(cpu,mem);}catch{return new HardwareResult(cpu,new("readError",null,"GetPhysicallyInstalledSystemMemory"));}}
/// <summary>
/// Drive type 3 is a fixed disk, so a removable or network C: is rejected. A zero total or a free
/// value larger than the total is also turned into "readError".
/// </summary>
static StorageResult Storage(){try{if(GetDriveType(@"C:\")!=3||!GetDiskFreeSpaceEx(@"C:\",out _,out ulong total,out ulong free)||total==0||free>total)throw new InvalidDataException();return new StorageResult("ok",total,free,"C:GetDiskFreeSpaceEx");}catch{return new StorageResult("readError",null,null,"C:GetDiskFreeSpaceEx");}}
/// <summary>
/// A DMTF value has 21 characters of local time, then a sign, then a three-digit minute offset. For
/// example, an offset of "+060" means one hour is subtracted to reach UTC.
/// </summary>
public static DateTimeOffset ParseDmtf(string value){if(value.Length!=25||(value[21]!='+'&&value[21]!='-'))throw new InvalidDataException();var local=DateTime.ParseExact(value[..21],"yyyyMMddHHmmss.ffffff",CultureInfo.InvariantCulture,DateTimeStyles.None);int minutes=int.Parse(value[22..],CultureInfo.InvariantCulture)*(value[21]=='-'?-1:1);return new DateTimeOffset(local,TimeSpan.FromMinutes(minutes)).ToUniversalTime();}
/// <summary>
/// Only the first returned instance is used, and an empty result is reported as "unknown". An
/// uptime below zero or above 3.15576e8 seconds (ten years of 365.25 days) is treated as a read
/// error.
/// </summary>
static BootResult Boot(){try{var scope=new ManagementScope(@"root\cimv2");var query=new ObjectQuery("SELECT LastBootUpTime FROM Win32_OperatingSystem");var options=new System.Management.EnumerationOptions{ReturnImmediately=true,Rewindable=false,Timeout=TimeSpan.FromMilliseconds(1500)};using var searcher=new ManagementObjectSearcher(scope,query,options);searcher.Scope.Options.Impersonation=ImpersonationLevel.Impersonate;using var results=searcher.Get();foreach(ManagementObject obj in results){using(obj){var time=ParseDmtf((string)obj["LastBootUpTime"]);double seconds=(DateTimeOffset.UtcNow-time).TotalSeconds;if(seconds<0||seconds>3.15576e8)throw new InvalidDataException();return new BootResult("ok",time,Math.Floor(seconds),"Win32_OperatingSystem.LastBootUpTime");}}return new BootResult("unknown",null,null,"Win32_OperatingSystem.LastBootUpTime");}catch{return new BootResult("readError",null,null,"Win32_OperatingSystem.LastBootUpTime");}}
}
