/*
 * These records hold the column names to use for an order-detail table and for a table keyed to a
 * zone. Flags mark which key columns hold text, and nullable names mark optional columns.
 */
namespace WelmeDex.Application.Data;

public sealed record ResolvedOrderDetailSchema(
    string IdColumn,
    string OrderIdColumn,
    string ProductIdColumn,
    string ProductNameColumn,
    string QuantityColumn,
    string UnitPriceColumn,
    string? LineTotalColumn,
    string? NoteColumn,
    string? StatusColumn,
    string? UserIdColumn,
    bool UserIdIsText,
    bool IdIsText,
    bool OrderIdIsText,
    bool ProductIdIsText);

public sealed record ResolvedTableSchema(
    string IdColumn,
    string NameColumn,
    string ZoneFkColumn,
    bool IdIsText,
    bool ZoneFkIsText,
    string? StatusColumn);
