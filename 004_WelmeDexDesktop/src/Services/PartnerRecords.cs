/*
 * Plain data holders for supplier and customer groups and entries. Every text property starts as
 * an empty string rather than null, and CustomerDataService fills the customer ones from its query
 * rows.
 */
namespace WelmeDex.Desktop.Services;

public sealed class SupplierGroupRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class SupplierRecord
{
    public string Id { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string ContactName { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string TaxCode { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    public string GroupName { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;

    /// <summary>
    /// Joins name and phone for display, or gives the name alone when the phone is blank; name
    /// "Lan" with phone "123" shows as "Lan - 123".
    /// </summary>
    public string NamePhoneDisplay => string.IsNullOrWhiteSpace(Phone) ? Name : $"{Name} - {Phone}";
}

public sealed class CustomerGroupRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public int SortOrder { get; set; }
}

public sealed class CustomerRecord
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Address { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
    public string GroupId { get; set; } = string.Empty;
    /// <summary>
    /// CustomerDataService fills GroupName from the group join but never writes it back.
    /// </summary>
    public string GroupName { get; set; } = string.Empty;
}
