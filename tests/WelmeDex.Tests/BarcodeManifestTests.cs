using System.Text;
using WelmeDex.Retail.InstallerSupport;

namespace WelmeDex.Tests;

public sealed class BarcodeManifestTests : IDisposable
{
    private readonly ScratchDatabase _db = new();

    public BarcodeManifestTests()
    {
        // Variants as the retail desktop saves them: no barcode, barcode equal to the SKU, a barcode
        // the user set, an inactive one, and one already carrying its internal barcode.
        _db.Scalar("""
            INSERT INTO WELMEDEX_PRODUCT_VARIANT (ID, PRODUCT_ID, SKU, BARCODE, STATUS)
            SELECT 'V1', 'P1', 'SP00001', NULL, 30 FROM RDB$DATABASE
            UNION ALL SELECT 'V2', 'P2', 'SP00002', 'SP00002', 30 FROM RDB$DATABASE
            UNION ALL SELECT 'V3', 'P3', 'SP00003', '8935049500018', 30 FROM RDB$DATABASE
            UNION ALL SELECT 'V4', 'P4', 'SP00004', NULL, 0 FROM RDB$DATABASE
            UNION ALL SELECT 'V5', 'P5', 'SP00005', '290000000005', 30 FROM RDB$DATABASE
            """);
    }

    public void Dispose() => _db.Dispose();

    [Fact]
    public void ManifestGivesInternalBarcodesAndKeepsTheUsersOwn()
    {
        var manifest = Load("""
            {"version":1,"mappings":[
              {"sku":"sp00001","barcode":"290000000001"},{"sku":"SP00002","barcode":"290000000002"},
              {"sku":"SP00003","barcode":"290000000003"},{"sku":"SP00004","barcode":"290000000004"},
              {"sku":"SP00005","barcode":"290000000005"},{"sku":"SP00009","barcode":"290000000009"}]}
            """);
        var log = new List<string>();

        var result = BarcodeManifestMigrator.Apply(_db.DatabasePath, manifest, log.Add);

        Assert.Equal(new BarcodeMigrationResult(6, 4, 2, 1, 1, 2), result);
        Assert.Equal("290000000001", Barcode("V1"));
        Assert.Equal("290000000002", Barcode("V2"));
        Assert.Equal("8935049500018", Barcode("V3"));
        Assert.Null(Barcode("V4"));
        Assert.Equal(["Giữ barcode riêng của SKU SP00003: 8935049500018"], log);
    }

    [Theory]
    [InlineData("""{"version":2,"mappings":[{"sku":"SP00001","barcode":"290000000001"}]}""", "phiên bản 2")]
    [InlineData("""{"version":1,"mappings":[{"sku":"SP00001","barcode":"290000000001"},{"sku":"SP00001","barcode":"290000000011"}]}""", "nhiều barcode")]
    [InlineData("""{"version":1,"mappings":[{"sku":"SP00001","barcode":"290000000001"},{"sku":"SP00002","barcode":"12345"}]}""", "không hợp lệ")]
    public void InvalidManifestIsRefusedBeforeAnyChange(string json, string reason)
    {
        var error = Assert.Throws<InvalidOperationException>(() => BarcodeManifestMigrator.Apply(_db.DatabasePath, Load(json)));

        Assert.Contains(reason, error.Message);
        Assert.Null(Barcode("V1"));
        Assert.Equal("SP00002", Barcode("V2"));
    }

    private static BarcodeManifest Load(string json) =>
        BarcodeManifestMigrator.LoadManifest(new MemoryStream(Encoding.UTF8.GetBytes(json)));

    private string? Barcode(string id) =>
        (_db.Scalar($"SELECT BARCODE FROM WELMEDEX_PRODUCT_VARIANT WHERE ID = '{id}'") as string)?.Trim();
}
