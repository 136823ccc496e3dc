/*
 * Tests the selection and aggregation logic behind the readers through seams.
 * ComputerReader.Select picks the primary IPv4 from addresses and routes, and the ReadWith methods
 * take delegates in place of system reads plus a budget in milliseconds. ExtraReader.ParseDmtf
 * converts timestamps, and OfficeReader.FromEvidence merges evidence gathered per registry view.
 * Slow delegates sleep 3000 ms against a 300 ms budget so timeouts happen reliably. Throwing
 * delegates check that a failure becomes a status instead of an exception.
 */
using PortalLocalInfo;
using Xunit;

public class ReaderTests
{
    // The slow reads below block pool threads; enough threads keep the others inside the budget.
    static ReaderTests() => ThreadPool.SetMinThreads(32, 32);

    /// <summary>
    /// Each address gets its own interface index. The route helper fills in a fixed gateway and
    /// passes the two metrics that Select adds together.
    /// </summary>
    static Address A(int i, string ip) => new(i, "nic" + i, "Ethernet", ip);
    static Route R(int i, string prefix, uint metric, uint nic) => new(i, prefix, metric, nic, "10.0.0.1");

    [Fact]
    public void SplitVpnRoutesWinOverTheDefaultRoute()
    {
        Address[] a = [A(1, "192.168.1.20"), A(2, "10.8.0.5")];
        // Both /1 halves on interface 2 win even though their metrics, 500 plus 500, are far above
        // the default route's 0.
        Assert.Equal(("10.8.0.5", "vpn-split-default"), ComputerReader.Select(a, [R(1, "0.0.0.0/0", 0, 0), R(2, "0.0.0.0/1", 500, 500), R(2, "128.0.0.0/1", 500, 500)]));
        // One half alone is not a split default.
        Assert.Equal(("192.168.1.20", "lowest-default-route-metric"), ComputerReader.Select(a, [R(1, "0.0.0.0/0", 100, 100), R(2, "0.0.0.0/1", 0, 0)]));
    }

    [Fact]
    public void LowestRoutePlusInterfaceMetricWins()
    {
        Address[] a = [A(1, "192.168.1.20"), A(2, "10.1.1.9"), A(3, "169.254.3.3")];
        Assert.Equal(("10.1.1.9", "lowest-default-route-metric"), ComputerReader.Select(a, [R(1, "0.0.0.0/0", 5, 40), R(2, "0.0.0.0/0", 25, 10), R(3, "0.0.0.0/0", 0, 0)]));
        // The sum does not wrap: MaxValue plus 1 ranks above MaxValue plus 0, so interface 1 wins.
        Assert.Equal(("192.168.1.20", "lowest-default-route-metric"), ComputerReader.Select(a, [R(1, "0.0.0.0/0", uint.MaxValue, 0), R(2, "0.0.0.0/0", uint.MaxValue, 1)]));
    }

    [Fact]
    public void TiesAndSeveralAddressesAreAmbiguous()
    {
        // Both totals are 35, so neither address is chosen.
        Assert.Equal((null, "ambiguous"), ComputerReader.Select([A(1, "192.168.1.20"), A(2, "10.1.1.9")], [R(1, "0.0.0.0/0", 20, 15), R(2, "0.0.0.0/0", 25, 10)]));
        // One interface carrying two addresses is ambiguous even though it has the only route.
        Assert.Equal((null, "ambiguous"), ComputerReader.Select([A(1, "192.168.1.20"), A(1, "192.168.1.21")], [R(1, "0.0.0.0/0", 20, 15)]));
        // A duplicate route on the winner counts once.
        Assert.Equal(("192.168.1.20", "lowest-default-route-metric"), ComputerReader.Select([A(1, "192.168.1.20")], [R(1, "0.0.0.0/0", 20, 15), R(1, "0.0.0.0/0", 20, 15)]));
        // The only default route leads to a loopback address, and interface 1 has only a /8 route,
        // so no candidate remains.
        Assert.Equal((null, "no-default-route"), ComputerReader.Select([A(1, "192.168.1.20"), A(2, "127.0.0.1")], [R(2, "0.0.0.0/0", 1, 1), R(1, "10.0.0.0/8", 1, 1)]));
    }

    [Fact]
    public async Task ExtraReadsPastTheBudgetOrThrowingAreMarked()
    {
        // ReadWith takes the office, hardware, storage and boot delegates in that order, then the
        // budget. Here hardware sleeps past the 300 ms budget and boot throws.
        var office = new OfficeResult("ok", [], ["ClickToRun/Registry64"]);
        var storage = new StorageResult("ok", 100, 40, "C:GetDiskFreeSpaceEx");
        var info = await ExtraReader.ReadWith(() => office, () => { Thread.Sleep(3000); return null!; }, () => storage, () => throw new IOException(), 300);
        // Results that arrive in time are passed through as the same instances.
        Assert.Same(office, info.Office);
        Assert.Same(storage, info.Storage);
        // One late hardware read marks both its CPU and memory fields.
        Assert.Equal(("timeout", "timeout"), (info.Hardware.Cpu.Status, info.Hardware.MemoryBytes.Status));
        Assert.Equal("readError", info.Boot.Status);
        // A throwing office read becomes readError while hardware still times out, so each read
        // gets its own status.
        info = await ExtraReader.ReadWith(() => throw new IOException(), () => { Thread.Sleep(3000); return null!; }, () => storage, () => null!, 300);
        Assert.Equal(("readError", "timeout"), (info.Office.Status, info.Hardware.Cpu.Status));
    }

    /// <summary>
    /// Drive is the first two characters of the root, so C:\ gives C:.
    /// </summary>
    static FixedVolume Ok(string root) => new(root[..2], "ok", 100, 50, "GetDiskFreeSpaceEx");

    [Fact]
    public async Task OnlyFixedDrivesWithCapacityAreReported()
    {
        // Only the type 3 roots C:\ and D:\ are kept. Z:\ is type 4 and the bare E: is dropped
        // too. The repeated C:\ appears once, and the drives come back in the order C:, D:.
        var result = await VolumeReader.ReadWith(() => [@"D:\", @"C:\", "E:", @"C:\", @"Z:\"], r => r == @"Z:\" ? 4u : 3u, Ok, 2000);
        Assert.Equal("ok", result.Status);
        Assert.Equal(["C:", "D:"], result.Volumes.Select(v => v.Drive));
        // A throwing size query keeps the drive with readError and null sizes, which makes the
        // whole result partial.
        result = await VolumeReader.ReadWith(() => [@"C:\", @"D:\"], _ => 3, r => r == @"D:\" ? throw new IOException() : Ok(r), 2000);
        Assert.Equal("partial", result.Status);
        Assert.Equal(new FixedVolume("D:", "readError", null, null, "GetDiskFreeSpaceEx"), result.Volumes[1]);
    }

    [Fact]
    public async Task VolumeQueriesPastTheBudgetMakeThePartial()
    {
        // A type lookup that runs past the budget drops D: entirely instead of listing it as a
        // failure.
        var result = await VolumeReader.ReadWith(() => [@"C:\", @"D:\"], r => { if (r == @"D:\") Thread.Sleep(3000); return 3; }, Ok, 300);
        Assert.Equal("partial", result.Status);
        Assert.Equal(["C:"], result.Volumes.Select(v => v.Drive));
        // When listing the roots is itself late or throws, the whole result is timeout or
        // readError.
        Assert.Equal("timeout", (await VolumeReader.ReadWith(() => { Thread.Sleep(3000); return []; }, _ => 3, Ok, 300)).Status);
        Assert.Equal("readError", (await VolumeReader.ReadWith(() => throw new IOException(), _ => 3, Ok, 300)).Status);
    }

    [Fact]
    public void DmtfTimesAreReturnedInUtc()
    {
        // The offset is signed minutes, so +060 subtracts an hour and 08:30 becomes 07:30, while
        // -300 adds five hours to give 13:30. A two-digit offset or a sign other than + or - is
        // rejected.
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 7, 30, 0, TimeSpan.Zero), ExtraReader.ParseDmtf("20261215083000.000000+060"));
        Assert.Equal(new DateTimeOffset(2026, 12, 15, 13, 30, 0, TimeSpan.Zero), ExtraReader.ParseDmtf("20261215083000.000000-300"));
        Assert.Throws<InvalidDataException>(() => ExtraReader.ParseDmtf("20261215083000.000000+60"));
        Assert.Throws<InvalidDataException>(() => ExtraReader.ParseDmtf("20261215083000.000000*060"));
    }

    /// <summary>
    /// An office-file entry with nothing known, used for the view that found none.
    /// </summary>
    static readonly OfficeFile None = new("unknown", "unknown");

    [Fact]
    public void OfficeProductsComeFromBothEvidenceKinds()
    {
        // Evidence comes per registry view, 64 and then 32. Only ids in both the configured and
        // inventory lists become products, so ids in just one list drop out. The lowercase
        // duplicate in the 32-bit view matches its mixed-case twin.
        var msi = new MsiOffice("Microsoft Office Professional Plus 2016", new("16.0.4266.1001", "x86"));
        OfficeEvidence[] evidence =
        [
            new(64, true, "16.0.18129.20158", ["O365ProPlusRetail", "VisioProRetail"], ["O365ProPlusRetail", "ProjectProRetail"], "x64", new("16.0.18129.20158", "x64"), [msi], false),
            new(32, true, "16.0.18129.20158", ["o365proplusretail"], ["O365ProPlusRetail"], "x64", None, [msi], false),
        ];
        var result = OfficeReader.FromEvidence(evidence);
        Assert.Equal("ok", result.Status);
        // Each product and the shared MSI entry appear only once, with the 64-bit view as their
        // source.
        Assert.Equal([new OfficeProduct("O365ProPlusRetail", "16.0.18129.20158", "x64", "ClickToRun", "ClickToRun/Registry64"), new OfficeProduct(msi.Name, "16.0.4266.1001", "x86", "MSI", "Uninstall/Registry64")], result.Products);
        // Only the view whose office-file details are known adds its OfficeFile source.
        Assert.Contains("OfficeFile/Registry64", result.Sources);
        Assert.DoesNotContain("OfficeFile/Registry32", result.Sources);
    }

    [Fact]
    public void OfficeReadErrorsMakeTheResultPartialOrReadError()
    {
        var found = new OfficeEvidence(64, true, "16.0.1", ["ProPlusRetail"], ["ProPlusRetail"], "x86", None, [], false);
        var failed = new OfficeEvidence(32, false, null, [], [], "", None, [], true);
        // One failed view beside a working one gives partial, and failed views alone give
        // readError.
        Assert.Equal("partial", OfficeReader.FromEvidence([found, failed]).Status);
        Assert.Equal("readError", OfficeReader.FromEvidence([failed]).Status);
        // Without the inventory entry the configured id is no product.
        Assert.Empty(OfficeReader.FromEvidence([found with { InventoryIds = [] }]).Products);
    }
}
