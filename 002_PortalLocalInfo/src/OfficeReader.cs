using Microsoft.Win32;
using System.Management;
using System.Runtime.InteropServices;
using IOPath=System.IO.Path;
using System.Text.Json;
namespace PortalLocalInfo;
public sealed record OfficeProduct(string Name,string Version,string Architecture,string Kind,string Source);
/// <summary>
/// ReadWith fills in empty product and source arrays when the Office read fails or times out.
/// </summary>
public sealed record OfficeResult(string Status,OfficeProduct[] Products,string[] Sources);
public sealed record OfficeFile(string Version,string Architecture);
public sealed record MsiOffice(string Name,OfficeFile File);
public sealed record OfficeEvidence(int View,bool InventoryExists,string? InventoryVersion,string[] InventoryIds,string[] ConfigIds,string Platform,OfficeFile File,MsiOffice[] Msi,bool ReadError);
