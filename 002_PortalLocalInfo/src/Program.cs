/*
 * Answers one browser-extension request with a JSON snapshot of local machine information, or
 * prints that snapshot with --inspect. Main checks the caller's origin against
 * approved-extensions.json, reads one request through Protocol and writes a reply carrying its
 * RequestId and the data from Collect. Any failure prints a redacted message and sets exit code
 * 20.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using PortalLocalInfo;

internal sealed record HostConfig(string[] AllowedOrigins);

static class Program
{
  static async Task Main(string[] args)
  {
    try
    {
      // Ends the process with code 22 about eight seconds after start, even if stdin or a reader
      // is still blocked.
      using var watchdog = new Timer(_ => Environment.Exit(22), null, TimeSpan.FromSeconds(8), Timeout.InfiniteTimeSpan);
      if (args.Length == 1 && args[0] == "--inspect") {Console.WriteLine(JsonSerializer.Serialize(await Collect(), Protocol.Json));return;}
      var cfg = JsonSerializer.Deserialize<HostConfig>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "approved-extensions.json")), Protocol.Json) ?? throw new InvalidDataException();
      // The origin must match an approved entry exactly and also have the shape of 32 letters from
      // a to p followed by a slash.
      if (args.Length is < 1 or > 2 || !cfg.AllowedOrigins.Contains(args[0], StringComparer.Ordinal) || !Regex.IsMatch(args[0], "^chrome-extension://[a-p]{32}/$")) throw new InvalidDataException();
      // The only allowed second argument is a numeric parent-window marker.
      if (args.Length == 2 && !Regex.IsMatch(args[1], "^--parent-window=[0-9]+$")) throw new InvalidDataException();
      using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(8));
      var request = Protocol.Parse(await Protocol.Read(Console.OpenStandardInput(), deadline.Token));
      await Protocol.Write(Console.OpenStandardOutput(), new { schemaVersion = 1, requestId = request.RequestId, state = "ready", data = await Collect() }, deadline.Token);
    }
    catch {Console.Error.WriteLine("local-info-query-failed; details-redacted"); Environment.ExitCode = 20;}
  }

  internal static async Task<Dictionary<string, object?>> Collect()
  {
    // Both readers are called before either is awaited, so their work can overlap.
    var volumes = VolumeReader.Read();
    var extra = ExtraReader.Read();
    var computer = ComputerReader.Read() with { CollectorVersion = typeof(ComputerReader).Assembly.GetName().Version!.ToString(3) };
    // The JSON round trip turns the record into a dictionary with its serialized key names, so
    // extra keys can be added beside them.
    var data = JsonSerializer.Deserialize<Dictionary<string, object?>>(JsonSerializer.Serialize(computer, Protocol.Json), Protocol.Json)!;
    data["extraInfo"] = await extra;
    data["fixedVolumes"] = await volumes;
    return data;
  }
}

namespace PortalLocalInfo
{
/// <summary>
/// Each measured value keeps its status and source next to it.
/// </summary>
public sealed record Measure<T>(string Status, T Value, string Source);
public sealed record HardwareResult(Measure<string> Cpu, Measure<ulong?> MemoryBytes);
public sealed record StorageResult(string Status, ulong? TotalBytes, ulong? FreeBytes, string Source);
public sealed record BootResult(string Status, DateTimeOffset? LastBootAt, double? UptimeSeconds, string Source);
public sealed record ExtraInfo(int SchemaVersion, OfficeResult Office, HardwareResult Hardware, StorageResult Storage, BootResult Boot);
}
