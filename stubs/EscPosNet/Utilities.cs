// Stand-in for the ESCPOS_NET package (not served by NuGet here): joins command blocks into one job.
namespace ESCPOS_NET.Utilities;

public static class ByteSplicer
{
    public static byte[] Combine(params byte[][] blocks) => blocks.SelectMany(block => block ?? []).ToArray();
}
