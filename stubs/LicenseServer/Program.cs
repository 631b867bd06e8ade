// Stand-in for the vendor's licence server: `dotnet run --project stubs/LicenseServer -- [port]`.
using WelmeDex.Stubs.LicenseServer;

RefusingLicenseServer.Create(args.Length > 0 ? int.Parse(args[0]) : 5399).Run();
