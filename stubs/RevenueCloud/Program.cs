// Stand-in for the revenue cloud: `dotnet run --project stubs/RevenueCloud -- <port> <sync key>`.
using WelmeDex.Stubs.RevenueCloud;

if (args.Length < 2)
{
    Console.Error.WriteLine("Cách dùng: dotnet run --project stubs/RevenueCloud -- <port> <sync key>");
    return 1;
}

new RevenueCloudStandIn(int.Parse(args[0]), args[1]).App.Run();
return 0;
