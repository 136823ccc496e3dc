/*
 * Inventories and installs a machine-wide Windows Installer host package and its browser
 * native-messaging registration, and stops with an error whenever a check cannot be fully proven.
 * InspectHost walks the related MSI products, reads their MACHINE-context properties and cached
 * packages, and checks the host payload hashes and ACLs against the embedded Catalog. It folds all
 * of this into a HostState whose Plan Decide either accepts or rejects. Install runs that
 * inspection, builds a protected transaction folder under Store, and extracts and validates the
 * embedded MSIs. On Upgrade it also backs up the old payload, then re-inspects twice to catch
 * drift before launching msiexec and inspecting again afterwards. Each phase is persisted through
 * Save into receipt.json, while the static InstallPhase, InstallTarget and MsiStarted fields
 * record early progress for other code to read.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;
using System.Web.Script.Serialization;

namespace PortalSetup{
/// <summary>
/// Static initializers run in textual order, so Json must stay declared above Catalog, which
/// deserializes with it. A missing Catalog.json resource fails the type initializer, and with it
/// every later use of Engine.
/// </summary>
public static class Engine{
 public const string Version="1.3.6";
 /// <summary>
 /// ValidateMsi pairs NewCode with ProductVersion 6.16.4 and OldCode with 6.16.2, and PreviousCode
 /// is the 6.16.3 product used for the extracted restore MSI.
 /// </summary>
 public const string OldCode="{84C93162-E5B0-4023-9387-41322319BBDA}",NewCode="{0C08A495-D7E2-422D-A3F7-B6C1EED3030F}";
 public const string PreviousCode="{5AA33566-1BE0-43C3-BF80-8B1327C67D83}";
 public const string Upgrade="{14ED1048-CC3D-47FA-9A8D-BA6041481CAA}";
 /// <summary>
 /// Order matters: InspectHost maps index 0 to "Central", index 1 to "Pilot1" and index 2 to
 /// "Pilot2" when it classifies a cached package's UpgradeCode.
 /// </summary>
 static readonly string[] Families=new[]{Upgrade,"{86B884FA-4931-4961-9915-FBEE91A05D46}","{CC18AC30-3E03-48C2-950D-6FDB14114868}"};
 /// <summary>
 /// Uninstall entries whose key name is in this list count as related even when their DisplayName
 /// does not match the name pattern in Related.
 /// </summary>
 static readonly string[] Reserved=new[]{OldCode,PreviousCode,NewCode,"{C07D4B07-CDBF-48EE-914D-C4679A6E5592}","{93D5ED5D-441B-4745-B5A1-BE73DC239E4C}","{B404EAD7-5567-4C6C-95A3-8284D2AA00DA}","{A07FF42C-C9CC-41FC-BF88-DC9A4745CD4E}","{AB647C20-90B0-4CA9-A62A-313D764DFA78}","{3D7DBD46-6A9F-4D92-AC8E-0BED52CFECA2}"};
 /// <summary>
 /// Stored as 64 uppercase hex characters without dashes, the exact format Hash and HashFile
 /// produce, because every comparison uses case-sensitive ==.
 /// </summary>
 public const string NewHash="95149A6BE999B4BB838789A8A08D9E07D785392712A64E9DCDD4B6AB073A7380";
 public const string PreviousHash="FC9066C2DB6DD5805AA7EEEE66A06B22A04BF8C2478E81A44E1C24AB90794754";
 public const string OldHash="5ACDAF3F7CFAD4D4DCBCF568904D8825A571212926DC2528FCCC03B7D626890A";
 /// <summary>
 /// Id builds the single allowed origin VerifyNative demands in the manifest, and NativeName is
 /// both the registry key leaf under each browser's NativeMessagingHosts and the manifest "name".
 /// </summary>
 public const string Id="bffdhdiljkdeplggkepckmbehdahmfeo", NativeName="com.selravan.portal.localinfo.enterprise", Update="https://portal.corp.example:8443/localinfo-extension/update.xml",Home="https://portal.corp.example/";
 public static readonly string Host=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),"SelravanPortalLocalInfo");
 /// <summary>
 /// StoreAt keeps the join of a common-data root with StoreLeaf in one place, so the path can be
 /// rebuilt for another root the same way.
 /// </summary>
 public static readonly string Store=StoreAt(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
 public static readonly string LegacyStore=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"SelravanPortalLocalInfoSetup");
 public const string StoreLeaf="SelravanPortalLocalInfoSetupSecure";
 public const string LegacyStoreLeaf="SelravanPortalLocalInfoSetup";
 public static string InstallTarget;
 /// <summary>
 /// Three states: false before launch, null while Process.Start is running (the outcome is unknown
 /// if it never returns), and true once a process object exists.
 /// </summary>
 public static bool? MsiStarted=false;
 /// <summary>
 /// Install only advances this through ADMIN_PREFLIGHT, PROTECT_STORE and PROTECT_TRANSACTION.
 /// Later progress is written to receipt.Phase instead.
 /// </summary>
 public static string InstallPhase="NOT_ENTERED";
 internal static string StoreAt(string commonData){return Path.Combine(commonData,StoreLeaf);}
 /// <summary>
 /// Raises the serializer limit to 4,000,000 characters for both the embedded catalog and the
 /// receipt and result files written by Save.
 /// </summary>
 public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=4000000};
 public static readonly Catalog Catalog=Json.Deserialize<Catalog>(Encoding.UTF8.GetString(Resource("Catalog.json")));
 // MSI internal operational errors are native Win32 codes, not HRESULTs.
 // MsiQueryProductState(code) also returns the user's advertised state. Real
 // rollback coexistence needs the all-users/MACHINE view.
 [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern uint MsiEnumRelatedProducts(string upgrade,uint reserved,uint index,StringBuilder code);
 /// <summary>
 /// With a null buffer the size comes back in characters, excluding the terminator, which is why
 /// MachineInfo grows both the capacity and the count by one.
 /// </summary>
 [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern uint MsiGetProductInfoEx(string code,string sid,uint context,string property,StringBuilder value,ref uint size);
 /// <summary>
 /// CheckProductContext compares this value against the MACHINE "State" property and rejects the
 /// product if they differ.
 /// </summary>
 [DllImport("msi.dll",CharSet=CharSet.Unicode)] private static extern int MsiQueryProductState(string code);
 /// <summary>
 /// On success the name buffer is allocated by the system and must be released with
 /// NetApiBufferFree, which DomainJoined does in finally.
 /// </summary>
 [DllImport("Netapi32.dll",CharSet=CharSet.Unicode)] private static extern int NetGetJoinInformation(string server,out IntPtr name,out int status);
 [DllImport("Netapi32.dll")] private static extern int NetApiBufferFree(IntPtr pointer);
 /// <summary>
 /// Every guard in this class goes through here, so the message text is what InspectionFailure
 /// records and what Install reports as the base exception.
 /// </summary>
 public static void Require(bool ok,string error){if(!ok)throw new InvalidOperationException(error);}

 // Convert thrown/native details into one deterministic row. The inner
 // exception yields the MSI native code; WindowsIdentity/AccessControl can
 // throw UnauthorizedAccessException without any native code.
 public static void InspectionFailure(HostState state,Exception error){
  state.AclFailure=AclChecks.Find(error);
  // The chain runs from the outer exception inward, so the joined Message reads from the wrapping
  // context down to the native cause.
  var chain=new List<Exception>();for(Exception item=error;item!=null;item=item.InnerException)chain.Add(item);
  var win=chain.OfType<Win32Exception>().FirstOrDefault();
  // Precedence matters. Any access exception in the chain wins first, then the native code. For
  // example, an InvalidOperationException wrapping Win32Exception 1605 becomes
  // PRODUCT_NOT_REGISTERED, and any other native code becomes QUERY_FAILED. A plain Require
  // failure at FAMILY_IDENTITY becomes FAMILY_CONFLICT, and an IOException at any other stage
  // becomes FILE_READ_FAILED.
  string kind=chain.Any(e=>e is UnauthorizedAccessException||e is System.Security.SecurityException)?"ACCESS_DENIED":
   win!=null&&win.NativeErrorCode==5?"ACCESS_DENIED":
   win!=null&&win.NativeErrorCode==1605?"PRODUCT_NOT_REGISTERED":
   win!=null?"QUERY_FAILED":
   state.Stage=="FAMILY_IDENTITY"||state.Stage=="ADVERTISED_IDENTITY"?"FAMILY_CONFLICT":
   chain.Any(e=>e is IOException)?"FILE_READ_FAILED":"CHECK_FAILED";
  // Distinct drops repeated identical messages at different chain levels. Context lists every
  // product code collected so far, not just the failing one.
  var detail=new InspectionError{
   Stage=state.Stage,Kind=kind,
   Message=string.Join(" → ",chain.Select(e=>e.Message).Distinct()),
   ExceptionType=error.GetType().FullName,
   HResult="0x"+error.HResult.ToString("X8"),
   NativeCode=win==null?(int?)null:win.NativeErrorCode,
   Context="Products="+string.Join(",",state.Products.Select(p=>p.Code))};
  // Errors and Problems accumulate across calls, but Status holds only the latest kind. Plan
  // NeedsIT, together with the non-empty Problems, guarantees Decide will throw.
  state.Errors.Add(detail);state.Status=kind;state.Plan="NeedsIT";state.Healthy=false;
  state.Problems.Add("階段="+detail.Stage+"；分類="+detail.Kind+"；"+detail.Message+"；HResult="+detail.HResult+(detail.NativeCode.HasValue?"；Win32="+detail.NativeCode:""));
  // Only a failure in the native-registration stage changes the Native text. Failures in other
  // stages leave it as it was.
  if(state.Stage=="NATIVE_REGISTRATION")state.Native=kind=="ACCESS_DENIED"?"讀取權限不足":"檢查失敗";
 }

 public static string DescribeHost(HostState s){
  // Produces a multi-line CRLF summary: host version and family, native status, then plan, stage
  // and status, followed by one line per recorded problem.
  return "Host："+s.Version+" ／ "+s.Family+"；Native："+s.Native+"\r\n判定="+s.Plan+"；階段="+s.Stage+"；狀態="+s.Status+(s.Problems.Count==0?"":"\r\n"+string.Join("\r\n",s.Problems.ToArray()));
 }

 // Read one named 32/64-bit registry view. Never collapse a read failure
 // to null/Unknown: a caller cannot then distinguish "absent" from
 // "permission denied" or an unsupported/corrupt registry shape.
 public static T InventoryRead<T>(string context,Func<T> read){
  // The context string becomes the outer message and the original failure stays as InnerException,
  // so InspectionFailure still finds any Win32Exception or access exception beneath it.
  try{return read();}catch(Exception error){throw new InvalidOperationException("讀取對象="+context,error);}
 }

 public static bool Admin(){
  // Checks the current token, so under UAC a filtered, non-elevated administrator token returns
  // false.
  return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
 }
 public static bool DomainJoined(){
  // Status 3 is NetSetupDomainName. Any other status, or a nonzero return, yields false, and the
  // buffer is freed in finally either way.
  IntPtr name=IntPtr.Zero;try{int status;return NetGetJoinInformation(null,out name,out status)==0&&status==3;}finally{if(name!=IntPtr.Zero)NetApiBufferFree(name);}
 }
 /// <summary>
 /// Copies the whole embedded resource into memory. A missing name produces a null stream, which
 /// Require turns into an error naming the resource.
 /// </summary>
 public static byte[] Resource(string name){using(var stream=Assembly.GetExecutingAssembly().GetManifestResourceStream(name)){Require(stream!=null,"內含檔案缺少："+name);using(var memory=new MemoryStream()){stream.CopyTo(memory);return memory.ToArray();}}}
 public static string Hash(byte[] bytes){using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-","");}
 public static string HashFile(string path){using(var stream=File.OpenRead(path))using(var sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","");}
 /// <summary>
 /// Checks the full path and then each ancestor up to the root, where GetDirectoryName returns null
 /// and ends the loop. Components that do not exist yet are skipped, so a path about to be created
 /// passes as long as its existing ancestors are not reparse points.
 /// </summary>
 public static void NoLinks(string path){for(string p=Path.GetFullPath(path);!string.IsNullOrEmpty(p);p=Path.GetDirectoryName(p))if(File.Exists(p)||Directory.Exists(p))Require((File.GetAttributes(p)&FileAttributes.ReparsePoint)==0,"不支援連結路徑："+p);}

 public static void Platform(){
  // A 32-bit process on a 64-bit system is rejected as well, because the registry views and
  // Program Files paths below assume a 64-bit process.
  Require(Environment.Is64BitOperatingSystem&&Environment.Is64BitProcess&&Environment.OSVersion.Version.Build>=19044,"需要 Windows 10／11 64 位元（19044 以上）");
  // ProductType "WinNT" is the workstation value; server values are rejected.
  using(var key=Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\ProductOptions"))Require((string)key.GetValue("ProductType")=="WinNT","本安裝程式僅供 Windows 用戶端");
 }

 static string MachineInfo(string code,string name){
  // The first call passes a null buffer only to learn the length and to prove the property exists
  // in the MACHINE context.
  uint n=0;var r=MsiGetProductInfoEx(code,null,WindowsInstallerSources.Machine,name,null,ref n);
  // ERROR_SUCCESS or ERROR_MORE_DATA proves the property exists at MACHINE.
  if(r!=0&&r!=234)throw new Win32Exception((int)r,"ProductCode="+code+"；Context=MACHINE；欄位="+name);
  // Example: a 5-character value returns n=5, so the buffer gets capacity 6 and n becomes 6,
  // leaving room for the terminator on the second call.
  var b=new StringBuilder((int)n+1);n++;r=MsiGetProductInfoEx(code,null,WindowsInstallerSources.Machine,name,b,ref n);
  if(r!=0)throw new Win32Exception((int)r,"ProductCode="+code+"；Context=MACHINE；欄位="+name);
  return b.ToString();
 }

 static bool InFamily(string product,string family){
  // Walks the related products by index until 259 (no more items). The 39-character buffer fits a
  // braced GUID plus its terminator, and any other failure code becomes a Win32Exception that
  // InspectionFailure classifies.
  uint i=0;while(true){var b=new StringBuilder(39);var r=MsiEnumRelatedProducts(family,0,i,b);if(r==259)return false;if(r!=0)throw new Win32Exception((int)r,"UpgradeCode="+family+" 相關產品列舉失敗");if(b.ToString().Equals(product,StringComparison.OrdinalIgnoreCase))return true;i++;}
 }

 /// <summary>
 /// Expects p.State from MsiQueryProductState. It sets Context and ContextState, which
 /// ReadAdvertised later requires, and rejects any product with registered transforms before that
 /// step.
 /// </summary>
 internal static void CheckProductContext(Product p,Func<string,string> read){
  p.Context="MACHINE";
  // read is normally MachineInfo, so a Win32Exception thrown by the MSI query propagates unchanged
  // rather than being folded into this message.
  int machine;Require(int.TryParse(read("State"),out machine),"無法判斷 MACHINE 產品狀態："+p.Code);
  p.ContextState=machine;
  Require(machine==p.State,"產品狀態／安裝情境不一致："+p.Code+" Query="+p.State+" MACHINE="+machine);
  // Only advertised or fully installed states continue. Absent, broken or other states stop the
  // inspection of this product.
  Require(machine==INSTALLSTATE.ADVERTISED||machine==INSTALLSTATE.DEFAULT,"產品不是 advertised 或完整 installed："+p.Code+" State="+machine);
  // Fail closed until a safe transform-file archive exists. This prevents a
  // safety cleanup from mutating a registered MSI transform source.
  p.Transforms=read("Transforms");
  Require(string.IsNullOrEmpty(p.Transforms),"存在尚未封存核對的 MSI transforms，停止來源變更："+p.Code);
 }

 internal static void ReadAdvertised(Product p,Func<string,string> read,Func<bool> centralMember){
  // Runs only after CheckProductContext has confirmed an advertised state in the MACHINE context.
  Require(p.State==INSTALLSTATE.ADVERTISED&&p.Context=="MACHINE"&&p.ContextState==INSTALLSTATE.ADVERTISED,"advertised 安裝情境不符");
  // Advertised MSI state does not reliably expose all full-install
  // properties. Use only MACHINE-level advertised identity fields and keep
  // LocalPackage/ProductVersion/VersionString as not applicable. No source is
  // extracted, deleted, replaced, or patched in this path.
  string expected,package;
  // Only two advertised product codes are accepted, each with its own fixed expected version and
  // package code. Any other advertised product throws.
  if(p.Code.Equals(OldCode,StringComparison.OrdinalIgnoreCase)){expected="6.16.2";package="{9996FE35-9982-49C8-A1A6-41D0415C18E2}";}
  else if(p.Code.Equals(PreviousCode,StringComparison.OrdinalIgnoreCase)){expected="6.16.3";package="{539C9B86-83E5-4AF0-830F-BC658696D81E}";}
  else throw new InvalidOperationException("未核准的 advertised LocalInfo 產品："+p.Code);
  p.Name=read("ProductName");p.AssignmentType=read("AssignmentType");p.PackageCode=read("PackageCode");
  // The advertised Version property is a packed integer: major in the top byte, minor in the next
  // byte, build in the low 16 bits.
  uint raw;Require(uint.TryParse(read("Version"),out raw),"advertised Version 格式錯誤："+p.Code);
  // Worked example: raw 101711874 gives 101711874>>24 = 6, then (>>16)&255 = 16, then &65535 = 2,
  // producing "6.16.2".
  p.Version=(raw>>24&255)+"."+(raw>>16&255)+"."+(raw&65535);
  // centralMember sits last in the && chain, so the related-product enumeration runs only when
  // every other identity field already matches.
  Require(p.Name=="Selravan Portal Local Info Host"&&p.AssignmentType=="1"&&p.Version==expected&&p.PackageCode.Equals(package,StringComparison.OrdinalIgnoreCase)&&centralMember(),"advertised 產品身分／家族與可信原版不符："+p.Code);
  // AdvertisedVerified is the flag InstalledProducts requires before it accepts an ADVERTISED
  // product.
  p.Family="Central";p.AdvertisedVerified=true;
  p.IdentityEvidence="MACHINE advertised; ProductCode/ProductName/Version/AssignmentType/PackageCode + Central UpgradeCode membership; original sealed MSI identity; installed-only properties not queried";
 }

 internal static Product[] InstalledProducts(IEnumerable<Product> products){
  var all=products.ToArray();
  // On an empty input All returns true and the method returns an empty array. Any product that
  // recorded an Error, or any unverified advertised product, fails here.
  Require(all.All(p=>p.Error==null&&(p.State==INSTALLSTATE.DEFAULT||(p.State==INSTALLSTATE.ADVERTISED&&p.AdvertisedVerified))),"仍有未完整核對的相關產品");
  // Verified advertised products are filtered out, so only fully installed products count as
  // active.
  var active=all.Where(p=>p.State==INSTALLSTATE.DEFAULT).ToArray();
  // More than one active product is a real conflict and must never be
  // hidden by choosing the first product in enumeration order.
  Require(active.Length<=1,"同時發現多個已安裝 LocalInfo 產品，不自動移除");
  return active;
 }

 /// <summary>
 /// Opens the package read-only (mode 0) through Windows Installer COM automation and reads five
 /// Property rows. Each record and view is released inside the loop, so the finally block only has
 /// to release whatever was still held when an error interrupted it.
 /// </summary>
 public static Dictionary<string,string> MsiIdentity(string file){NoLinks(file);dynamic installer=null,db=null,view=null,record=null,summary=null;var result=new Dictionary<string,string>();
  try{installer=Activator.CreateInstance(Type.GetTypeFromProgID("WindowsInstaller.Installer"));db=installer.OpenDatabase(file,0);foreach(var n in new[]{"ProductCode","UpgradeCode","ProductVersion","ProductName","ALLUSERS"}){view=db.OpenView("SELECT `Value` FROM `Property` WHERE `Property` = '"+n+"'");view.Execute();record=view.Fetch();Require(record!=null,"MSI 屬性缺少："+n);result[n]=(string)record.StringData[1];Marshal.FinalReleaseComObject(record);record=null;view.Close();Marshal.FinalReleaseComObject(view);view=null;}
   // Summary property 7 is Template ("platform;languages") and property 9 holds the package code.
   // The summary object gets its own finally because it is not in the outer release list.
   summary=db.SummaryInformation(0);try{result["Template"]=(string)summary.Property[7];result["PackageCode"]=(string)summary.Property[9];}finally{Marshal.FinalReleaseComObject(summary);}}
  finally{foreach(var item in new object[]{record,view,db,installer})if(item!=null)Marshal.FinalReleaseComObject(item);}return result;}
 public static void ValidateMsi(string file,bool current){
  // The file hash is checked before the identity is read, so a package with an unexpected hash is
  // never opened through COM.
  Require(HashFile(file)==(current?NewHash:OldHash),"MSI 固定雜湊不符");
  var i=MsiIdentity(file);
  // Example: current=false requires OldCode, Upgrade, version 6.16.2, ALLUSERS "1" and a Template
  // that starts with "x64;".
  Require(i["ProductCode"].Equals(current?NewCode:OldCode,StringComparison.OrdinalIgnoreCase)&&i["UpgradeCode"].Equals(Upgrade,StringComparison.OrdinalIgnoreCase)&&i["ProductVersion"]==(current?"6.16.4":"6.16.2")&&i["ALLUSERS"]=="1"&&i["Template"].StartsWith("x64;",StringComparison.OrdinalIgnoreCase),"MSI 家族、版本、架構或安裝範圍不符");
 }

 /// <summary>
 /// The default target and stage apply when only a descriptor string is being checked rather than a
 /// real file, directory or key.
 /// </summary>
 public static void SafeSddl(string sddl,int writeMask,string target="<descriptor-only>",string stage="ACL_VALIDATION"){
  AclChecks.Validate(sddl,writeMask,target,stage);
 }

 /// <summary>
 /// Reads only access, owner and group, leaving out the audit SACL, so the read needs no security
 /// privilege.
 /// </summary>
 public static string FileAcl(string p){return File.GetAccessControl(p).GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);}

 /// <summary>
 /// A new directory gets a protected DACL with full control for LocalSystem (S-1-5-18) and
 /// Administrators (S-1-5-32-544), owned by Administrators. A directory that already exists is only
 /// checked, and it fails here instead of being rewritten.
 /// </summary>
 public static void ProtectDirectory(string p){
  NoLinks(p);
  // Only a newly created transaction generation gets a rollback-safe ACL.
  // Never rewrite an existing directory's descriptor; that can turn a
  // permission exception into silent data loss or strand a valid
  // transaction outside a reverse-integrity mask.
  if(!Directory.Exists(p)){
   var d=new DirectorySecurity();
   // Passing true,false turns off inheritance and discards inherited rules, leaving only the two
   // explicit rules added next.
   d.SetOwner(new SecurityIdentifier("S-1-5-32-544"));d.SetAccessRuleProtection(true,false);
   foreach(var s in new[]{"S-1-5-18","S-1-5-32-544"})d.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(s),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
   Directory.CreateDirectory(p,d);
  }
  var existing=Directory.GetAccessControl(p);
  SafeSddl(existing.GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group),852310,p,"WORK_DIRECTORY");
  Require(existing.AreAccessRulesProtected,"工作目錄繼承狀態不符："+p);
  var rules=existing.GetAccessRules(true,true,typeof(SecurityIdentifier));
  // Exactly two rules, with each one checked on the next line, means any extra grant, deny or
  // inherited entry on the directory throws.
  Require(rules.Count==2,"工作目錄不是本工具的受保護目錄："+p);
  foreach(FileSystemAccessRule rule in rules)Require((rule.IdentityReference.Value=="S-1-5-18"||rule.IdentityReference.Value=="S-1-5-32-544")&&rule.AccessControlType==AccessControlType.Allow&&rule.FileSystemRights==FileSystemRights.FullControl&&rule.InheritanceFlags==(InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit)&&rule.PropagationFlags==PropagationFlags.None,"工作目錄 ACE 不符："+p);
 }

 static IEnumerable<string> Related(){
  // The set compares case-insensitively, so the same code found through MSI enumeration and the
  // Uninstall keys is kept only once.
  var set=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  // Reject incomplete enumeration; zero-count related products remain important for IT evidence.
  foreach(var family in Families)for(uint i=0;;i++){var b=new StringBuilder(39);var r=MsiEnumRelatedProducts(family,0,i,b);if(r==259)break;Require(r==0,"MSI 相關產品列舉失敗："+r);set.Add(b.ToString());}
  // Both the 64-bit and 32-bit views are scanned. A missing Uninstall key in a view is skipped
  // rather than treated as an error.
  foreach(var view in new[]{RegistryView.Registry64,RegistryView.Registry32})using(var native=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))using(var uninstall=native.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))if(uninstall!=null)foreach(var name in uninstall.GetSubKeyNames()){
    Func<string> readName=()=>{
     // A subkey can disappear between GetSubKeyNames and OpenSubKey; that case throws with the
     // full registry path through InventoryRead. A missing DisplayName reads as "".
     using(var item=uninstall.OpenSubKey(name)){Require(item!=null,"產品登錄在讀取時變更");return Convert.ToString(item.GetValue("DisplayName",""));}
    };
    string displayName=InventoryRead("HKLM/"+view+"/"+uninstall.Name+"/"+name+"/DisplayName",readName);
    if(Reserved.Contains(name,StringComparer.OrdinalIgnoreCase)||Regex.IsMatch(displayName,@"(?i)Portal\s*Local\s*Info"))set.Add(name);
   }
  return set;
 }

 /// <summary>
 /// Each product's failure is caught and recorded, and the loop moves on, so every related product
 /// ends up in the evidence. Only after the loop does any problem stop the inspection. Stage is
 /// kept current throughout because InspectionFailure classifies errors by it.
 /// </summary>
 public static HostState InspectHost(string sid){
  var s=new HostState();
  try{
   s.Stage="PLATFORM";
   Platform();s.Stage="RELATED_PRODUCTS";
   foreach(var code in Related()){
    var product=new Product{Code=code,State=MsiQueryProductState(code)};s.Products.Add(product);
    try{
     s.Stage="PRODUCT_CONTEXT";CheckProductContext(product,name=>MachineInfo(code,name));
     // Advertised products skip the property and cached-package reads and do not set the host
     // version or family.
     if(product.State==INSTALLSTATE.ADVERTISED){s.Stage="ADVERTISED_IDENTITY";ReadAdvertised(product,name=>MachineInfo(code,name),()=>InFamily(code,Upgrade));continue;}
     s.Stage="PRODUCT_PROPERTIES";product.Name=MachineInfo(code,"ProductName");product.Version=MachineInfo(code,"VersionString");if(product.State==INSTALLSTATE.DEFAULT)s.Version=product.Version;
     // LocalPackage is the cached copy of the MSI. Its hash is kept on the product and later
     // compared with the fixed Central or Pilot hashes.
     product.Cache=MachineInfo(code,"LocalPackage");s.Stage="CACHED_MSI_IDENTITY";var identity=MsiIdentity(product.Cache);product.CacheHash=HashFile(product.Cache);
     string upgrade=identity["UpgradeCode"];
     product.Family=upgrade.Equals(Upgrade,StringComparison.OrdinalIgnoreCase)?"Central":upgrade.Equals(Families[1],StringComparison.OrdinalIgnoreCase)?"Pilot1":upgrade.Equals(Families[2],StringComparison.OrdinalIgnoreCase)?"Pilot2":"Unknown";
     // The cached package's ProductVersion must equal the installed VersionString, and an
     // UpgradeCode outside Families fails as an unknown family.
     s.Stage="FAMILY_IDENTITY";Require(identity["ProductCode"].Equals(code,StringComparison.OrdinalIgnoreCase)&&identity["ProductVersion"]==product.Version&&identity["ALLUSERS"]=="1"&&identity["Template"].StartsWith("x64;"),"產品與 MSI 身分不一致");Require(product.Family!="Unknown","未知 LocalInfo 產品家族");if(product.State==INSTALLSTATE.DEFAULT)s.Family=product.Family;
    }catch(Exception error){product.Error=error.ToString();InspectionFailure(s,new InvalidOperationException("ProductCode="+code+"，Name="+product.Name+"，State="+product.State,error));}
   }
   // The early return keeps Plan as InspectionFailure set it, so Decide rejects the result.
   if(s.Problems.Count>0)return s;
   s.Stage="ACTIVE_PRODUCT_STATE";
   var active=InstalledProducts(s.Products);
   // Install is allowed only when nothing related exists at all, not even a verified advertised
   // product, with no Host folder and no native registration in any view or user hive.
   if(active.Length==0){
    Require(s.Products.Count==0&&!Directory.Exists(Host)&&!AnyNative(sid),"產品、檔案或 Native 註冊有殘留，需 IT 核對");
    s.Plan="Install";s.Version="未安裝";s.Family="Central（新裝）";s.Native="尚未安裝";s.Status="NOT_INSTALLED_VERIFIED";s.Stage="COMPLETE";return s;
   }
   var installedProduct=active[0];
   s.Version=installedProduct.Version;s.Family=installedProduct.Family;
   // Only two specific product-and-cache-hash pairs at 6.16.3 get payload and native verification
   // and are marked Healthy. Every Pilot product ends as PreservePilot either way.
   if(installedProduct.Family!="Central"){
    // Pilot is explicit preservation, not a blocker. Recent centralized
    // Pilot evidence also includes native registration; replacing it with
    // the Central extension registration would contradict the rollback.
    if(installedProduct.Version=="6.16.3"&&((installedProduct.Code.Equals("{A07FF42C-C9CC-41FC-BF88-DC9A4745CD4E}",StringComparison.OrdinalIgnoreCase)&&installedProduct.CacheHash=="9B556BFEE7BCC12F4E71F068FBA4D88401E204B6587FADAFA928181F08595D11")||
     (installedProduct.Code.Equals("{3D7DBD46-6A9F-4D92-AC8E-0BED52CFECA2}",StringComparison.OrdinalIgnoreCase)&&installedProduct.CacheHash=="028368D80ECC25D5375666C3A74640AA395411665961B1547772F4C780125B98"))){
     VerifyPayload(Catalog.previous);VerifyNative(sid);s.Healthy=true;s.Native="已核對";
    }
    // For Central, a version above 6.16.4 gives NoDowngrade and exactly 6.16.4 gives Keep.
    // Versions 6.16.3 and 6.16.2 give Upgrade, each only after product code, cache hash, payload
    // and native registration match that version. For example, 6.16.3 selects PreviousCode,
    // PreviousHash and Catalog.previous.
    s.Plan="PreservePilot";s.Status="PILOT_PRESERVED";s.Stage="COMPLETE";
   }
   else{System.Version installed;Require(System.Version.TryParse(installedProduct.Version,out installed),"產品版本無法判斷");if(installed>new System.Version(6,16,4)){s.Plan="NoDowngrade";s.Status="NEWER_VERSION_PRESERVED";s.Stage="COMPLETE";}else{bool current=installed==new System.Version(6,16,4),previous=installed==new System.Version(6,16,3);Require(current||previous||installed==new System.Version(6,16,2),"未支援的 Central 舊版本");Require(installedProduct.Code.Equals(current?NewCode:previous?PreviousCode:OldCode,StringComparison.OrdinalIgnoreCase)&&installedProduct.CacheHash==(current?NewHash:previous?PreviousHash:OldHash),"已安裝 MSI 身分或固定雜湊不符");s.Stage="PAYLOAD_HASH_ACL";VerifyPayload(current?Catalog.current:previous?Catalog.previous:Catalog.old);s.Stage="NATIVE_REGISTRATION";VerifyNative(sid);s.Native="已核對";s.Healthy=true;s.Plan=current?"Keep":"Upgrade";s.Status="HEALTHY";s.Stage="COMPLETE";}}
  }catch(Exception error){InspectionFailure(s,error);}
  return s;
 }
 /// <summary>
 /// Returns the plan unchanged, or throws when the inspection recorded any problem or ended on a
 /// plan outside the five accepted ones.
 /// </summary>
 public static string Decide(HostState s){Require(s.Problems.Count==0,"盤點未完整，停止安裝");Require(s.Plan=="Install"||s.Plan=="Upgrade"||s.Plan=="Keep"||s.Plan=="NoDowngrade"||s.Plan=="PreservePilot","狀態不明，需 IT 協助");return s.Plan;}

 // HKCU must be the CALLER's profile. Installing under an elevated
 // administrator account when invoked by a normal user would leave the
 // real browser without any native registration.
 public static RegistryKey UserRoot(string sid,RegistryView view,out string prefix){
  // When sid is the current user, HKCU is opened with an empty prefix. Otherwise HKEY_USERS is
  // opened and every path must begin with "sid\". The caller disposes the returned key.
  bool current=sid==WindowsIdentity.GetCurrent().User.Value;prefix=current?string.Empty:sid+"\\";
  var root=RegistryKey.OpenBaseKey(current?RegistryHive.CurrentUser:RegistryHive.Users,view);
  // Another user's hive is present only while their profile is loaded. If it is not, the root is
  // disposed before throwing so no handle leaks.
  if(!current)using(var loaded=root.OpenSubKey(sid)){if(loaded==null){root.Dispose();throw new InvalidOperationException("原使用者登錄未載入，無法核對使用者覆寫");}}
  return root;
 }
 /// <summary>
 /// Returns true on the first NativeName key found under HKLM or the caller's hive, in either view
 /// and for any of the three browser paths. Only existence is checked, not the values.
 /// </summary>
 static bool AnyNative(string sid){foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})foreach(var b in new[]{@"Microsoft\Edge",@"Google\Chrome","Chromium"}){using(var m=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))using(var k=m.OpenSubKey(@"SOFTWARE\"+b+@"\NativeMessagingHosts\"+NativeName))if(k!=null)return true;string prefix;using(var root=UserRoot(sid,view,out prefix))using(var k=root.OpenSubKey(prefix+@"SOFTWARE\"+b+@"\NativeMessagingHosts\"+NativeName))if(k!=null)return true;}return false;}

 public static void VerifyPayload(Payload[] catalog){
  // The Host directory itself must be free of reparse points and carry an accepted descriptor
  // before any of its files are checked.
  NoLinks(Host);SafeSddl(Directory.GetAccessControl(Host).GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group),852310,Host,"HOST_DIRECTORY");
  // The file count must equal the catalog length and there may be no subfolders. Combined with the
  // per-entry hash checks below, which throw for a missing file, distinct catalog names must match
  // the folder contents exactly.
  Require(Directory.GetFiles(Host).Length==catalog.Length&&Directory.GetDirectories(Host).Length==0,"Host 目錄有缺檔或未知項目");
  // Each catalog path must be a bare file name, so an entry cannot reach outside Host through
  // separators or "..".
  foreach(var item in catalog){Require(item.path==Path.GetFileName(item.path),"非法清單路徑");var p=Path.Combine(Host,item.path);NoLinks(p);Require(HashFile(p)==item.sha256,"Host 檔案不符："+item.path);SafeSddl(FileAcl(p),852310,p,"HOST_PAYLOAD");}
 }
 public static void VerifyNative(string sid){
  // Accepts only the S-1-5-21 account form with four numeric parts, because the same sid selects
  // the user hive checked for overrides.
  Require(Regex.IsMatch(sid,"^S-1-5-21-\\d+-\\d+-\\d+-\\d+$"),"原使用者 SID 不明");
  string manifest=Path.Combine(Host,"native-host.json");
  foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})foreach(var b in new[]{@"Microsoft\Edge",@"Google\Chrome","Chromium"}){
   string browser=@"SOFTWARE\"+b+@"\NativeMessagingHosts\"+NativeName;
   using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))using(var key=machine.OpenSubKey(browser)){
    // Example: an absent 32-bit Chromium key passes, but an absent Registry64 Google\Chrome or
    // Microsoft\Edge key throws.
    if(key==null)Require(!(view==RegistryView.Registry64&&b!=@"Chromium"),"Native 註冊缺少："+view+" "+b);
    else{Require((string)key.GetValue("")==manifest&&key.ValueCount==1&&key.SubKeyCount==0,"Native 註冊衝突："+view+" "+b);SafeSddl(key.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group),852006,key.Name,"NATIVE_REGISTRATION");}
   }
   // Any per-user key for the host, in either view, fails verification, since it would take
   // precedence over the machine registration for that user.
   string prefix;using(var root=UserRoot(sid,view,out prefix))using(var user=root.OpenSubKey(prefix+browser))Require(user==null,"存在使用者 Native 覆寫，需 IT 核對");
  }
  // The manifest is read only after every registry check has passed; a missing file throws from
  // ReadAllText.
  var manifestData=Json.Deserialize<Dictionary<string,object>>(File.ReadAllText(manifest));
  var origins=((System.Collections.IEnumerable)manifestData["allowed_origins"]).Cast<object>().ToArray();
  // The manifest must name this host and list exactly one allowed origin, built from Id.
  Require((string)manifestData["name"]==NativeName&&origins.Length==1&&(string)origins[0]=="chrome-extension://"+Id+"/","Native manifest 允許來源不符");
 }

 /// <summary>
 /// The committed file is replaced only after the new content has been written and flushed to a
 /// separate temporary file.
 /// </summary>
 static void Save(string folder,string name,object obj){
  NoLinks(folder);
  string path=Path.Combine(folder,name);
  // The committed file is copied aside under a tick-stamped name with a random part first, so two
  // saves within one clock tick never share a backup name; Copy does not overwrite.
  if(File.Exists(path))File.Copy(path,Path.Combine(folder,name+"."+DateTime.UtcNow.Ticks+"-"+Guid.NewGuid().ToString("N")+".previous"),false);
  string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
  // CreateNew together with a GUID name means a leftover temporary file is never reused or
  // overwritten.
  using(var stream=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
   byte[] data=Encoding.UTF8.GetBytes(Json.Serialize(obj));stream.Write(data,0,data.Length);stream.Flush(true);
  }
  // Preserve the previous committed file if anything fails before the
  // atomic metadata replacement. Never write receipt/result in place.
  if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
 }
 /// <summary>
 /// Mirrors ValidateMsi for the restore package: hash first, then the identity fields for version
 /// 6.16.3.
 /// </summary>
 public static void ValidatePrevious(string file){Require(HashFile(file)==PreviousHash,"6.16.3 還原 MSI 雜湊不符");var i=MsiIdentity(file);Require(i["ProductCode"].Equals(PreviousCode,StringComparison.OrdinalIgnoreCase)&&i["UpgradeCode"].Equals(Upgrade,StringComparison.OrdinalIgnoreCase)&&i["ProductVersion"]=="6.16.3"&&i["ALLUSERS"]=="1"&&i["Template"].StartsWith("x64;"),"6.16.3 還原 MSI 身分不符");}
 // The rollback is extracted only to this own transaction folder, created
 // below Store with the same protected ACL as the transaction itself.
 static void ExtractPrevious(string folder){
  string path=Path.Combine(folder,"Host-6.16.3.msi");
  // The embedded bytes are hashed before writing, and CreateNew fails if the file already exists.
  // The written copy is then validated again from disk by ValidatePrevious.
  using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] data=Resource("HostPrevious.msi");Require(Hash(data)==PreviousHash,"內含6.16.3 MSI不符");output.Write(data,0,data.Length);output.Flush(true);}
  ValidatePrevious(path);
 }
 /// <summary>
 /// Same pattern as ExtractPrevious: current selects the 6.16.4 resource and hash, otherwise
 /// 6.16.2, and the file on disk is validated with ValidateMsi after writing.
 /// </summary>
 static void Extract(string folder,string name,bool current){string path=Path.Combine(folder,name);using(var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None)){byte[] data=Resource(current?"HostNew.msi":"HostOld.msi");Require(Hash(data)==(current?NewHash:OldHash),"內含 MSI 已損壞");output.Write(data,0,data.Length);output.Flush(true);}ValidateMsi(path,current);}
 /// <summary>
 /// The msiexec arguments form one command line, so a quote or line break in a path could split it;
 /// such paths are refused.
 /// </summary>
 static string Quote(string s){Require(!s.Contains("\"")&&!s.Contains("\r")&&!s.Contains("\n"),"路徑有不支援字元");return "\""+s+"\"";}
 // REBOOT=ReallySuppress grants no reboot permission. We never initiate one.
 public static string MsiArguments(string package,string log){return "/i "+Quote(package)+" /passive /norestart REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable /L*v "+Quote(log);}
 /// <summary>
 /// Example: 3010 with a healthy result gives RestartRequired, but 3010 with an unhealthy result
 /// gives NeedsIT. A 1641 always gives RestartInitiatedNeedsIT, whatever the health.
 /// </summary>
 public static string ExitStatus(int code,bool healthy){if((code==0||code==3010)&&healthy)return code==0?"Complete":"RestartRequired";if(code==1641)return "RestartInitiatedNeedsIT";if(code==1602)return "Cancelled";return "NeedsIT";}

 private static int RunMsi(string folder,string package,Receipt receipt){
  // A local timestamp plus a GUID makes the log name unique within this transaction folder.
  string log=Path.Combine(folder,"msi-"+DateTime.Now.ToString("yyyyMMdd-HHmmssfff")+"-"+Guid.NewGuid().ToString("N")+".log");
  // Reserve a unique log before launch. Then resolve only to the
  // fixed Windows Installer path; if resolution fails, do not launch by PATH.
  using(var reservation=new FileStream(log,FileMode.CreateNew,FileAccess.Write,FileShare.None))reservation.Flush(true);
  // The receipt is saved before launch, so a crash during startup still leaves the planned command
  // line and log path on disk.
  receipt.Phase="MSI_LAUNCH_ATTEMPT";receipt.MsiLog=log;receipt.ArgumentLine=MsiArguments(package,log);Save(folder,"receipt.json",receipt);
  var info=new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","msiexec.exe"),MsiArguments(package,log)){UseShellExecute=false};
  // Null marks the interval in which msiexec may or may not have started.
  MsiStarted=null;
  Process process;try{process=Process.Start(info);}catch(Win32Exception){MsiStarted=false;throw;}
  // Waits at most 600000 ms (ten minutes). On timeout the process is left running and the receipt
  // records that its status is unknown.
  using(process){Require(process!=null,"Windows Installer 無法啟動");MsiStarted=true;receipt.MsiInvoked=true;receipt.Phase="MSI_START";Save(folder,"receipt.json",receipt);if(!process.WaitForExit(600000)){receipt.Phase="MSI_STATUS_UNKNOWN";Save(folder,"receipt.json",receipt);throw new InvalidOperationException("安裝尚未結束，狀態未知；不重試或強制終止。日誌："+log);}return process.ExitCode;}
 }
 public static Outcome Install(string sid){
  InstallPhase="ADMIN_PREFLIGHT";MsiStarted=false;
  // Decide throws on any plan it does not accept, so only Install, Upgrade, Keep, NoDowngrade and
  // PreservePilot reach the branches below.
  Require(Admin(),"需要正常管理員授權");Platform();var a=InspectHost(sid);var plan=Decide(a);
  if(plan=="Keep")return new Outcome{Status="Complete",Message="Host 6.16.4 已安裝且健康，沒有重新安裝。",Plan=plan,Before=a,After=a};
  if(plan=="NoDowngrade"||plan=="PreservePilot")return new Outcome{Status="NeedsIT",Message=plan=="NoDowngrade"?"已安裝較新版，保留現況、不降版。":"此電腦為 Pilot 家族，保留現況、不混裝 Central。",Plan=plan,Before=a,After=a};
  Require(Process.GetProcessesByName("msiexec").Length==0,"Windows Installer 正在使用中，請稍後或聯絡 IT");
  // Store is protected before the transaction folder is created inside it, and InstallTarget names
  // whichever directory is being protected when that step fails.
  InstallPhase="PROTECT_STORE";InstallTarget=Store;ProtectDirectory(Store);string folder=Path.Combine(Store,Guid.NewGuid().ToString("D"));InstallPhase="PROTECT_TRANSACTION";InstallTarget=folder;ProtectDirectory(folder);
  // Persist a tiny prepared transaction even if later source/backup work
  // dies. The receipt must never depend on a later integrity Check.
  var receipt=new Receipt{Machine=Environment.MachineName,CallerSid=sid,Phase="PREPARED",Plan=plan,Before=a,Execution=ExecutionEvidence.Read(sid)};
  var outcome=new Outcome{Transaction=folder,Plan=plan,Before=a,Status="NeedsIT",Sources=receipt.Sources,Execution=receipt.Execution};
  try{
  // A pending restart may be completely unrelated to LocalInfo. Record it
  // as evidence instead of rejecting every legitimate repair while the
  // Windows machine is in the normal restart-pending state.
  receipt.Pending=PendingCheck.Read();receipt.Phase="PENDING_ASSESSED";Save(folder,"receipt.json",receipt);PendingCheck.RequireReady(receipt.Pending);
  // All three embedded packages are extracted for both Install and Upgrade, and each fails if its
  // file already exists in the new folder.
  Extract(folder,"Host-6.16.4.msi",true);Extract(folder,"Host-6.16.2.msi",false);ExtractPrevious(folder);
  if(plan=="Upgrade"){string oldRoot=Path.Combine(folder,"OriginalHost");ProtectDirectory(oldRoot);
   // Capture the actual pre-upgrade restore target, not just the original
   // fixed source. This preserves a valid Pilot 6.16.3 payload/native
   // registration for manual rollback instead of revalidating it as Central.
   receipt.OldRootAcl=Directory.GetAccessControl(Host).GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);
   // The backup catalog follows the pre-upgrade version: 6.16.3 uses Catalog.previous, anything
   // else Catalog.old. Copy refuses to overwrite, each backup is re-hashed, and each source file's
   // ACL is recorded under its name.
   foreach(var item in (a.Version=="6.16.3"?Catalog.previous:Catalog.old)){string source=Path.Combine(Host,item.path),backup=Path.Combine(oldRoot,item.path);File.Copy(source,backup,false);Require(HashFile(backup)==item.sha256,"備份雜湊不符");receipt.FileAcls[item.path]=FileAcl(source);}receipt.BackupFiles=(a.Version=="6.16.3"?Catalog.previous:Catalog.old).Select(f=>f.path).ToArray();
   // Snapshot the exact registry presentation the verified host path expects.
   // Compare this receipt before manual restore; it cannot prove a prior
   // third-party pre-existing state.
   foreach(var view in new[]{RegistryView.Registry32,RegistryView.Registry64})using(var machine=RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,view))foreach(var browser in new[]{@"Microsoft\Edge",@"Google\Chrome","Chromium"}){
    // Entries are keyed as view + "/" + key path, and only keys that exist are recorded, so an
    // absent registration leaves no entry.
    string key=@"SOFTWARE\"+browser+@"\NativeMessagingHosts\"+NativeName;using(var item=machine.OpenSubKey(key))if(item!=null)receipt.NativeAcls[view+"/"+key]=item.GetAccessControl().GetSecurityDescriptorSddlForm(AccessControlSections.Access|AccessControlSections.Owner|AccessControlSections.Group);
   }
  }
  Save(folder,"receipt.json",receipt);
  // A second inspection after extraction must reach the same plan and version as the first;
  // otherwise the installation stops before any source change.
  var locked=InspectHost(sid);Require(locked.Plan==plan&&locked.Version==a.Version,"安裝前狀態已變更");
  // Pending state is read again right before source preparation, and RequireReady decides on this
  // newer reading.
  receipt.Pending=PendingCheck.Read();Save(folder,"receipt.json",receipt);PendingCheck.RequireReady(receipt.Pending);
  // The phase callback saves the receipt each time UpgradeSources reports a new phase, so the
  // receipt tracks progress through source preparation.
  UpgradeSources.Prepare(folder,locked,receipt.Sources,new WindowsInstallerSources(),
   phase=>{receipt.Phase=phase;Save(folder,"receipt.json",receipt);},ProtectDirectory,UpgradeSources.SealAndValidate);
  // The staged/private source is the authority. The original Host files are
  // deliberately not part of this decision; they may be absent or deleted
  // while source preparation is running.
  var fresh=InspectHost(sid);
  // The fingerprint of the fresh inspection must match the one taken before preparation, so
  // msiexec starts only if the products did not change in between.
  Require(fresh.Plan==plan&&fresh.Version==a.Version&&UpgradeSources.Fingerprint(fresh)==UpgradeSources.Fingerprint(locked),"來源核對期間產品狀態變更，尚未啟動 MSI");
  UpgradeSources.RequireReady(receipt.Sources);receipt.Phase="ALL_REMOVAL_SOURCES_READY";Save(folder,"receipt.json",receipt);
  // After is a full re-inspection. Both 3010 and 1641 mark a reboot as required.
  int exit=RunMsi(folder,Path.Combine(folder,"Host-6.16.4.msi"),receipt);receipt.ExitCode=exit;outcome.ExitCode=exit;outcome.MsiInvoked=true;outcome.After=InspectHost(sid);outcome.RebootRequired=exit==3010||exit==1641;
  receipt.LogReview=UpgradeSources.AnalyzeLog(receipt.MsiLog);outcome.LogReview=receipt.LogReview;
  // Health counts only if the post-install plan is Keep, which InspectHost returns only for a
  // verified 6.16.4 Central product.
  outcome.Status=ExitStatus(exit,outcome.After.Plan=="Keep"&&outcome.After.Healthy);
  if(outcome.Status=="Complete"||outcome.Status=="RestartRequired")outcome.Message=outcome.RebootRequired?"Host 安裝完成，需要重新啟動電腦後再查詢；本工具不會自動重啟。":"Host 安裝完成。請依瀏覽器狀態提示重新開啟瀏覽器，再回入口網查詢。";
  else if(exit==1641)outcome.Message="Windows Installer 回報已發起重新啟動（1641），請聯絡 IT 確認實際安裝及啟動狀態。";
  else{
   // Every exit code other than 1602 ends as NeedsIT here, including 0 or 3010 when the product
   // did not verify afterwards.
   outcome.Status=exit==1602?"Cancelled":"NeedsIT";
   outcome.Message=exit==1602?"已取消安裝。":"安裝未完成或完整性未通過，請聯絡 IT。";
   // The error text combines the exit code, the post-install plan and every problem that
   // inspection recorded.
   outcome.Error="Windows Installer ExitCode="+exit+"；安裝後 Plan="+outcome.After.Plan+"；"+string.Join("；",outcome.After.Problems.ToArray());
   // A rollback can leave a valid Central product that already appeared
   // healthy before the failed attempt. Do not replace that truthful outcome
   // with an absolute "restored" assertion or, worse, an incorrect rollback
   // warning. A genuine pre/post split remains NeedsIT.
   if((plan=="Upgrade"&&outcome.After.Plan=="Upgrade"&&outcome.After.Healthy)||(plan=="Install"&&outcome.After.Plan=="Install"))outcome.Message+=" 事後 Host 範圍核對為原版健康；這不代表 MSI rollback 全程無錯誤，沒有再次執行 MSI。";
   else outcome.Message+=" 狀態需 IT 核對，已保留備份與日誌，不盲目卸載或重試。";
  }}catch(Exception error){outcome.AclFailure=AclChecks.Find(error);receipt.AclFailure=outcome.AclFailure;outcome.Error=error.GetBaseException().Message;outcome.After=InspectHost(sid);outcome.MsiInvoked=receipt.MsiInvoked;outcome.Message="需要 IT 協助；已保留本次交易及日誌，沒有反覆執行安裝。";}
  // A source-preparation/backup failure after an MSI launch is a separate
  // recovery problem; otherwise a later explicit IT sample could look like
  // the "write" that changed a source. Build and save its containment
  // evidence then too.
  if(receipt.MsiInvoked&&outcome.LogReview==null){receipt.LogReview=UpgradeSources.AnalyzeLog(receipt.MsiLog);outcome.LogReview=receipt.LogReview;}
  // An unreadable verbose log forces NeedsIT even after a Complete status, because the log review
  // could not run.
  if(outcome.LogReview!=null&&(outcome.LogReview.Status=="LOG_UNREADABLE")){outcome.Status="NeedsIT";outcome.Message+=" MSI 詳細日誌無法讀取，不能完成驗證。";}
  if(outcome.LogReview!=null&&outcome.LogReview.RollbackWarning){outcome.Status="NeedsIT";outcome.Message+=" MSI 日誌含 rollback 警告，需 IT 核對；Host 健康不等於完整還原通過。";}
  // The final receipt phase repeats the outcome status, and result.json is written beside the
  // receipt through the same backup-and-replace path.
  receipt.Phase=outcome.Status;Save(folder,"receipt.json",receipt);Save(folder,"result.json",outcome);
  return outcome;}
}}
