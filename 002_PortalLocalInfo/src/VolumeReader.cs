/*
 * Lists fixed drives and their capacity within a time budget in milliseconds. Read passes the
 * kernel32 calls into ReadWith as delegates. ReadWith first enumerates roots on a worker and keeps
 * distinct "X:\" roots in sorted order. If that step is late or fails, it returns timeout or
 * readError with no volumes. After that, a drive-type query and a capacity query run for each root
 * in parallel for whatever budget remains. The result is "ok" only when every query has finished
 * and every volume is ok.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace PortalLocalInfo;

public sealed record FixedVolume(string Drive, string Status, ulong? TotalBytes, ulong? FreeBytes, string Source);
public sealed record FixedVolumes(int SchemaVersion, string Status, FixedVolume[] Volumes);

public static class VolumeReader
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint GetLogicalDrives();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveType(string root);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetDiskFreeSpaceEx(string root, out ulong available, out ulong total, out ulong free);

    public static Task<FixedVolumes> Read() =>
        ReadWith(Roots, GetDriveType, Capacity, 2500);

    private static string[] Roots()
    {
        var mask = GetLogicalDrives();
        // A zero mask means the call failed; the exception faults the enumeration task, which
        // ReadWith reports as readError.
        if (mask == 0) throw new IOException("Drive letters unavailable");
        // Bit i stands for the letter 'A'+i; for example, mask 0b101 gives A:\ and C:\.
        return Enumerable.Range(0, 26).Where(i => (mask & (1u << i)) != 0)
            .Select(i => $"{(char)('A' + i)}:\\").ToArray();
    }

    private static FixedVolume Capacity(string root)
    {
        // The total must be nonzero and no larger than 2^53−1, so it stays exact when read as a
        // double. A free value above the total is rejected.
        if (!GetDiskFreeSpaceEx(root, out _, out var total, out var free) ||
            total == 0 || total > (1UL << 53) - 1 || free > total)
            throw new IOException("Volume capacity unavailable");
        return new FixedVolume(root[..2], "ok", total, free, "GetDiskFreeSpaceEx");
    }

    public static async Task<FixedVolumes> ReadWith(
        Func<string[]> roots,
        Func<string, uint> type,
        Func<string, FixedVolume> capacity,
        int budget)
    {
        var watch = Stopwatch.StartNew();
        var enumerate = Task.Run(() => roots()
            .Where(r => Regex.IsMatch(r, @"^[A-Z]:\\$"))
            .Distinct(StringComparer.Ordinal)
            .OrderBy(r => r, StringComparer.Ordinal)
            .Take(26)
            .ToArray());
        // Reading the exception of a faulted task that is abandoned after a timeout keeps it from
        // being reported as unobserved.
        Observe(enumerate);
        await Task.WhenAny(enumerate, Task.Delay(budget));
        if (!enumerate.IsCompletedSuccessfully)
            return new FixedVolumes(1, enumerate.IsCompleted ? "readError" : "timeout", []);

        var jobs = enumerate.Result.Select(root =>
        {
            var kind = Task.Run(() => type(root));
            var fixedTask = Task.Run(async () =>
            {
                // GetDriveType returns 3 for a fixed drive; any other type yields null, and that
                // root is dropped by the filter below.
                if (await kind != 3) return null;
                try { return capacity(root); }
                catch { return new FixedVolume(root[..2], "readError", null, null, "GetDiskFreeSpaceEx"); }
            });
            Observe(fixedTask);
            return (root, kind, fixedTask);
        }).ToArray();
        var all = Task.WhenAll(jobs.Select(j => j.fixedTask));
        Observe(all);
        // The second wait gets whatever budget is left: with a budget of 2500 and 900 ms used, it
        // waits 1600. Math.Max keeps the delay at zero or more.
        await Task.WhenAny(all, Task.Delay(Math.Max(0, budget - (int)watch.ElapsedMilliseconds)));
        // A volume whose type query has not finished is left out, but it still makes the result
        // partial: completion is taken before the list, so a task ending in between cannot hide it.
        var finished = jobs.All(j => j.fixedTask.IsCompletedSuccessfully);
        // Only roots confirmed as fixed are listed. A fixed root whose capacity query is still
        // running becomes a timeout entry.
        var volumes = jobs.Where(j => j.kind.IsCompletedSuccessfully && j.kind.Result == 3)
            .Select(j => j.fixedTask.IsCompletedSuccessfully
                ? j.fixedTask.Result
                : new FixedVolume(j.root[..2], j.fixedTask.IsCompleted ? "readError" : "timeout", null, null, "GetDiskFreeSpaceEx"))
            .ToArray();
        // A single readError or timeout entry, or any unfinished job, makes the whole result
        // partial.
        var complete = finished &&
            volumes.All(v => v.Status == "ok");
        return new FixedVolumes(1, complete ? "ok" : "partial", volumes);
    }
    private static void Observe(Task task) => task.ContinueWith(t => { _ = t.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
}
