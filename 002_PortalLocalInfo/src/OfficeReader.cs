using Microsoft.Win32;
using System.Reflection.PortableExecutable;
using IOPath=System.IO.Path;
namespace PortalLocalInfo;
public sealed record OfficeProduct(string Name,string Version,string Architecture,string Kind,string Source);
/// <summary>
/// ReadWith fills in empty product and source arrays when the Office read fails or times out.
/// </summary>
public sealed record OfficeResult(string Status,OfficeProduct[] Products,string[] Sources);
public sealed record OfficeFile(string Version,string Architecture);
public sealed record MsiOffice(string Name,OfficeFile File);
public sealed record OfficeEvidence(int View,bool InventoryExists,string? InventoryVersion,string[] InventoryIds,string[] ConfigIds,string Platform,OfficeFile File,MsiOffice[] Msi,bool ReadError);
/// <summary>
/// Reads the Click-to-Run configuration, its product inventory, the Office program file and the MSI
/// Office entries of both registry views; FromEvidence turns that evidence into the result.
/// </summary>
public static class OfficeReader{
static readonly OfficeFile Unknown=new("unknown","unknown");
public static OfficeResult Read()=>FromEvidence([Evidence(RegistryView.Registry64,64),Evidence(RegistryView.Registry32,32)]);
/// <summary>
/// Each read is caught on its own: a throw sets ReadError and the other reads still run.
/// </summary>
static OfficeEvidence Evidence(RegistryView view,int bits){
 var error=false;void Try(Action read){try{read();}catch{error=true;}}
 string Text(RegistryKey? key,string name)=>key?.GetValue(name)?.ToString()??"";
 string[] configIds=[],inventoryIds=[];string platform="",reported="",path="";string? inventoryVersion=null;var inventory=false;var file=Unknown;var msi=new List<MsiOffice>();
 RegistryKey? hklm=null;Try(()=>hklm=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view));
 using(hklm){
  Try(()=>{using var c=hklm!.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\Configuration");configIds=Text(c,"ProductReleaseIds").Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);platform=Text(c,"Platform");reported=Text(c,"VersionToReport");path=Text(c,"InstallationPath");});
  // The inventory lists its products under the active configuration as "<id>.16"; the version
  // the configuration reports stands in when the inventory carries none.
  Try(()=>{using var k=hklm!.OpenSubKey(@"SOFTWARE\Microsoft\Office\ClickToRun\ProductReleaseIDs");if(k is null)return;inventory=true;using var active=k.OpenSubKey(Text(k,"ActiveConfiguration"));inventoryIds=(active??k).GetSubKeyNames().Select(n=>n.Split('.')[0]).ToArray();inventoryVersion=k.GetValue("Version")?.ToString()??(reported==""?null:reported);});
  Try(()=>file=Probe(path));
  Try(()=>{using var u=hklm!.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");foreach(var name in u?.GetSubKeyNames()??[]){using var item=u!.OpenSubKey(name);var display=Text(item,"DisplayName");if((display.StartsWith("Microsoft Office",StringComparison.Ordinal)||display.StartsWith("Microsoft 365",StringComparison.Ordinal))&&item?.GetValue("WindowsInstaller") is 1)msi.Add(new(display,Probe(Text(item,"InstallLocation"))));}});
 }
 return new(bits,inventory,inventoryVersion,inventoryIds,configIds,platform,file,msi.ToArray(),error);
}
/// <summary>
/// The first Office program found under the folder gives its file version and PE machine.
/// </summary>
static OfficeFile Probe(string dir){
 if(dir=="")return Unknown;
 var program=new[]{"",@"root\Office16","Office16"}.SelectMany(sub=>new[]{"WINWORD.EXE","EXCEL.EXE","POWERPNT.EXE","OUTLOOK.EXE"}.Select(exe=>IOPath.Combine(dir,sub,exe))).FirstOrDefault(File.Exists);
 if(program is null)return Unknown;
 using var pe=new PEReader(File.OpenRead(program));
 return new(System.Diagnostics.FileVersionInfo.GetVersionInfo(program).FileVersion??"unknown",pe.PEHeaders.CoffHeader.Machine switch{Machine.Amd64=>"x64",Machine.I386=>"x86",_=>"unknown"});
}
/// <summary>
/// A Click-to-Run product is an id that both the configuration and the inventory hold; each MSI
/// entry is a product of its own. A product seen in both views counts once. A read error makes the
/// result partial, or readError when nothing was found.
/// </summary>
public static OfficeResult FromEvidence(OfficeEvidence[] evidence){
 var products=evidence.SelectMany(e=>e.ConfigIds.Intersect(e.InventoryIds,StringComparer.OrdinalIgnoreCase).Select(id=>new OfficeProduct(id,e.InventoryVersion??"unknown",e.Platform==""?"unknown":e.Platform,"ClickToRun","ClickToRun/Registry"+e.View))
  .Concat(e.Msi.Select(m=>new OfficeProduct(m.Name,m.File.Version,m.File.Architecture,"MSI","Uninstall/Registry"+e.View)))).DistinctBy(p=>(p.Kind,p.Name.ToUpperInvariant())).ToArray();
 var sources=evidence.SelectMany(e=>new[]{(e.ConfigIds.Length>0,"ClickToRun"),(e.InventoryExists,"ProductReleaseIDs"),(e.File!=Unknown,"OfficeFile"),(e.Msi.Length>0,"Uninstall")}.Where(s=>s.Item1).Select(s=>s.Item2+"/Registry"+e.View)).ToArray();
 return new(!evidence.Any(e=>e.ReadError)?"ok":products.Length>0?"partial":"readError",products,sources);
}
}
