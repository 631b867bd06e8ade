/*
 * Copies a customer record into read-only values for a picker. SearchDisplay joins name and phone
 * with a dash only when the phone has text, and AddressDisplay turns a null or blank address into
 * an empty string.
 */
using WelmeDex.Desktop.Services;

namespace WelmeDex.Desktop.ViewModels;

public sealed class RetailCustomerOptionViewModel
{
    public RetailCustomerOptionViewModel(RetailCustomerRecord customer)
    {
        Id = customer.Id;
        Name = customer.Name;
        Phone = customer.Phone;
        Address = customer.Address;
    }

    public string Id { get; }

    public string Name { get; }

    public string Phone { get; }

    public string Address { get; }

    public string SearchDisplay =>
        string.IsNullOrWhiteSpace(Phone)
            ? Name
            : $"{Name} - {Phone}";

    public string AddressDisplay =>
        string.IsNullOrWhiteSpace(Address)
            ? string.Empty
            : Address;
}
