/*
 * Declares printing of bills, kitchen tickets and cup labels (a quantity, default one) to a
 * printer profile from a template and context, a test print returning a bool, and a bitmap
 * preview.
 */
using System.Drawing;
using WelmeDex.Core.Models;

namespace WelmeDex.Core.Interfaces;

public interface IPrintService
{
    Task PrintBillAsync(PrinterProfile printer, PrintTemplate template, PrintContext context);
    Task PrintKitchenTicketAsync(PrinterProfile printer, PrintTemplate template, PrintContext context);
    Task PrintCupLabelAsync(PrinterProfile printer, PrintTemplate template, PrintContext context, int quantity = 1);
    Task<bool> TestPrintAsync(PrinterProfile printer);
    Bitmap RenderPreview(PrintTemplate template, PrintContext context);
}
