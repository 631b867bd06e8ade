/*
 * Turns a print template and context into ESC/POS bytes through EscPosBuilder and delivers them in
 * one write by the profile's connection type: a TCP socket, a serial port, or a RAW job on the
 * Windows spooler. Bills and kitchen tickets are built once each. Cup labels are built once per
 * copy, each from a cloned context with its own sequence number, and the byte arrays are joined
 * into one job. SendAsync turns connection failures into an InvalidOperationException naming the
 * printer, while TestPrintAsync turns any failure into false. RenderPreview sends the same bytes
 * to EscPosPreview instead of a printer.
 */
using System.Drawing;
using System.IO.Ports;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text.Json;
using WelmeDex.Core.Interfaces;
using WelmeDex.Core.Models;

namespace WelmeDex.Infrastructure.Printing;

/// <summary>
/// The printer driver: turns a template and its context into ESC/POS bytes with EscPosBuilder and
/// sends them as one job by the profile's connection type (TCP, serial port or Windows spooler).
/// </summary>
public sealed class PrintService : IPrintService
{
    /// <summary>
    /// One budget covers a network connect and write together, and it is also the serial write
    /// timeout.
    /// </summary>
    private const int TimeoutMs = 5000;

    public Task PrintBillAsync(PrinterProfile printer, PrintTemplate template, PrintContext context)
        => SendAsync(printer, EscPosBuilder.BuildBytes(template, context));

    public Task PrintKitchenTicketAsync(PrinterProfile printer, PrintTemplate template, PrintContext context)
        => SendAsync(printer, EscPosBuilder.BuildBytes(template, context));

    /// <summary>
    /// One label per quantity, each with its own cut. Labels are numbered on from the context's
    /// ItemIndex (1 when unset) out of its ItemCount (the quantity when unset), e.g. "1/2", "2/2".
    /// </summary>
    public Task PrintCupLabelAsync(PrinterProfile printer, PrintTemplate template, PrintContext context, int quantity = 1)
        => SendAsync(printer, LabelContexts(context, Math.Max(1, quantity))
            .SelectMany(label => EscPosBuilder.BuildBytes(template, label)).ToArray());

    /// <summary>Sends a short test page; false when the printer cannot be reached.</summary>
    public async Task<bool> TestPrintAsync(PrinterProfile printer)
    {
        // A fixed bill-type page at the profile's paper width: a double-size bold heading, the
        // printer's name, a date placeholder and a divider.
        var template = new PrintTemplate
        {
            Type = PrintTemplateType.Bill,
            PaperWidthMm = printer.PaperWidthMm,
            Sections =
            [
                new TemplateSection { Type = "text", Text = "IN THỬ", Align = "center", Bold = true, FontSize = 2 },
                new TemplateSection { Type = "text", Text = "Máy in: " + printer.Name, Align = "center" },
                new TemplateSection { Type = "text", Text = "{{PRINT_DATETIME}}", Align = "center" },
                new TemplateSection { Type = "divider", DividerChar = "-" },
            ],
        };
        try
        {
            // The page is built with an empty context. Anything thrown while building or sending,
            // not only connection errors, returns false.
            await SendAsync(printer, EscPosBuilder.BuildBytes(template, new PrintContext())).ConfigureAwait(false);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>The paper as the printer would print it (a cup label shows its first label). Windows only.</summary>
    [SupportedOSPlatform("windows")]
    public Bitmap RenderPreview(PrintTemplate template, PrintContext context)
    {
        // A cup label previews as the first label of a single copy, so its sequence shows
        // ItemIndex/ItemCount, or "1/1" when both are unset.
        var printed = template.Type == PrintTemplateType.CupLabel ? LabelContexts(context, 1).First() : context;
        // A paper width below 40 mm is raised to 40 before it is converted to characters.
        return EscPosPreview.Render(EscPosBuilder.BuildBytes(template, printed), BillTableHelper.GetPaperWidthChars(Math.Max(40, template.PaperWidthMm)));
    }

    private static IEnumerable<PrintContext> LabelContexts(PrintContext context, int quantity)
    {
        // For example, ItemIndex 3, ItemCount 5 and quantity 2 give labels "3/5" and "4/5".
        var first = context.ItemIndex > 0 ? context.ItemIndex : 1;
        var count = context.ItemCount > 0 ? context.ItemCount : quantity;
        // Serialising once and deserialising per label gives each label its own PrintContext.
        // Setting a label's index therefore never touches the caller's context or earlier labels,
        // and each label is produced only as the sequence is enumerated.
        var json = JsonSerializer.Serialize(context);
        for (var index = first; index < first + quantity; index++)
        {
            var label = JsonSerializer.Deserialize<PrintContext>(json)!;
            label.ItemIndex = index;
            label.ItemCount = count;
            label.ItemSequence = $"{index}/{count}";
            yield return label;
        }
    }

    /// <summary>A printer that can't be reached (refused, timed out, no such port) is an InvalidOperationException naming it.</summary>
    private static async Task SendAsync(PrinterProfile printer, byte[] data)
    {
        try
        {
            await SendRawAsync(printer, data).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException or UnauthorizedAccessException or TimeoutException)
        {
            // Other exceptions pass through unwrapped, such as an unsupported connection type or
            // the spooler's own InvalidOperationException.
            throw new InvalidOperationException($"Không kết nối được máy in '{printer.Name}': {ex.Message}", ex);
        }
    }

    private static async Task SendRawAsync(PrinterProfile printer, byte[] data)
    {
        switch (printer.ConnectionType)
        {
            case PrinterConnectionType.Network:
                // The token's 5 seconds cover the connect and the write together, not each one
                // separately.
                using (var cancel = new CancellationTokenSource(TimeoutMs))
                using (var client = new TcpClient())
                {
                    await client.ConnectAsync(printer.IpAddress.Trim(), printer.Port, cancel.Token).ConfigureAwait(false);
                    await client.GetStream().WriteAsync(data, cancel.Token).ConfigureAwait(false);
                    // Closes the sending side after the write so the printer sees the end of the
                    // data before the socket is disposed.
                    client.Client.Shutdown(SocketShutdown.Send);
                }
                break;
            case PrinterConnectionType.Serial:
                // SerialPort's open and write block, so they run on the thread pool. A write that
                // passes WriteTimeout throws TimeoutException, which SendAsync wraps.
                await Task.Run(() =>
                {
                    using var port = new SerialPort(printer.SerialPort.Trim(), printer.BaudRate) { WriteTimeout = TimeoutMs };
                    port.Open();
                    port.Write(data, 0, data.Length);
                }).ConfigureAwait(false);
                break;
            case PrinterConnectionType.Windows:
                // This runtime check also allows the Windows-only spooler class to be called from
                // this method, which runs on any platform.
                if (!OperatingSystem.IsWindows())
                    throw new PlatformNotSupportedException($"Máy in Windows '{printer.PrinterName}' chỉ in được trên Windows; trên máy này hãy dùng máy in mạng hoặc cổng COM.");
                await Task.Run(() => WindowsSpooler.SendRaw(printer.PrinterName.Trim(), data)).ConfigureAwait(false);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(printer), printer.ConnectionType, "Kiểu kết nối máy in không hỗ trợ.");
        }
    }

    /// <summary>Hands the bytes to the named printer's queue as a RAW job, so the driver passes them through.</summary>
    [SupportedOSPlatform("windows")]
    private static class WindowsSpooler
    {
        /// <summary>
        /// The field order and Unicode strings must match the spooler's DOC_INFO_1 layout: document
        /// name, output file, then data type.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct DocInfo1
        {
            public string DocName;
            public string? OutputFile;
            public string DataType;
        }

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string printerName, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level, ref DocInfo1 docInfo);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] data, int count, out int written);

        public static void SendRaw(string printerName, byte[] data)
        {
            if (!OpenPrinter(printerName, out var handle, IntPtr.Zero))
                throw new InvalidOperationException($"Không mở được máy in Windows '{printerName}' (mã lỗi {Marshal.GetLastWin32Error()}).");
            // Each successful open or start is paired with its close or end in a finally block, so
            // a failed write still ends the document and closes the printer.
            try
            {
                var doc = new DocInfo1 { DocName = "WelmeDex", DataType = "RAW" };
                // StartDocPrinter returns a job id, or 0 on failure; level 1 tells it to read the
                // DocInfo1 layout.
                if (StartDocPrinter(handle, 1, ref doc) == 0)
                    throw new InvalidOperationException($"Máy in '{printerName}' không nhận lệnh in (mã lỗi {Marshal.GetLastWin32Error()}).");
                try
                {
                    // A short write counts as a failure, as does a false return. EndPagePrinter
                    // runs only when the write succeeds, while EndDocPrinter runs in either case.
                    if (!StartPagePrinter(handle) || !WritePrinter(handle, data, data.Length, out var written) || written != data.Length)
                        throw new InvalidOperationException($"Không gửi được dữ liệu tới máy in '{printerName}' (mã lỗi {Marshal.GetLastWin32Error()}).");
                    EndPagePrinter(handle);
                }
                finally
                {
                    EndDocPrinter(handle);
                }
            }
            finally
            {
                ClosePrinter(handle);
            }
        }
    }
}
