/*
 * Fixed set of print job kinds; the enum's default value is Bill.
 */
namespace WelmeDex.Application.Printing;

public enum PrintJobType
{
    Bill,
    Kitchen,
    Bar,
    CupLabel,
}
