/*
 * Command-line entry that loads a manifest file and applies it to the database. It prints progress
 * lines and then a summary of the counts.
 */
using WelmeDex.Retail.InstallerSupport;

// Example host for an installer: applies a release barcode manifest to a retail database.
if (args.Length != 2)
{
    // Exit code 2 marks wrong arguments, 1 a failed load or apply, and 0 success.
    Console.Error.WriteLine("Cách dùng: WelmeDex.Retail.InstallerSupport.Example <database.fdb> <manifest.json>");
    return 2;
}

try
{
    var manifest = BarcodeManifestMigrator.LoadManifest(args[1]);
    var result = BarcodeManifestMigrator.Apply(args[0], manifest, Console.WriteLine);
    Console.WriteLine(
        $"Manifest: {result.ManifestCount} SKU, tìm thấy {result.MatchedCount}, cập nhật {result.UpdatedCount}, " +
        $"đã đúng {result.AlreadyCurrentCount}, giữ barcode riêng {result.PreservedCustomCount}, không có trong DB {result.MissingSkuCount}.");
    return 0;
}
catch (Exception ex)
{
    Console.Error.WriteLine("Không đồng bộ được barcode: " + ex.Message);
    return 1;
}
