// Creates a new WelmeDex database as the desktop's data-source screen does (DatabaseCreator.CreateNew):
//   dotnet run scripts/create-database.cs -- /var/lib/welmedex/WelmeDex.fdb
// The folder must be writable by the Firebird server's own account.
#:project ../001_WelmeDexInfrastructure/WelmeDex.Infrastructure.csproj

WelmeDex.Infrastructure.Data.DatabaseCreator.CreateNew(args[0]);
Console.WriteLine($"Đã tạo cơ sở dữ liệu {args[0]}");
