/*
 * A fixed, ordered list of the modules a shop can switch on, each with its key, display name,
 * group, Material icon and one-line description. Entries sit group by group, so walking the list
 * in order meets each group in one run.
 */
using MudBlazor;

namespace belvaTo.Admin.Shared.Infrastructure;

/// <summary>The modules a shop can have switched on, grouped as the platform console lists them.</summary>
public static class ModuleCatalog
{
    /// <summary>
    /// Key is the identifier and Name is what people see; the two can differ, as workforce is shown
    /// as Times.
    /// </summary>
    public sealed record Module(string Key, string Name, string Group, string Icon, string What);

    /// <summary>
    /// Static and read-only, built once; payroll's description says it needs the workforce module,
    /// but the list itself does not enforce that.
    /// </summary>
    public static readonly IReadOnlyList<Module> All =
    [
        new("pos", "Point of sale", "Selling", Icons.Material.Rounded.PointOfSale, "Tills, sales, stock and the sales dashboard."),
        new("credit", "Customer credit", "Selling", Icons.Material.Rounded.AccountBalanceWallet, "Accounts, statements and wallets for customers who buy on credit."),
        new("loyalty", "Rewards", "Selling", Icons.Material.Rounded.Loyalty, "Points customers earn and pay with."),
        new("vending", "Vending", "Selling", Icons.Material.Rounded.PhoneAndroid, "Airtime, data and electricity sold at the till."),
        new("township", "Township trade", "Selling", Icons.Material.Rounded.Storefront, "Lay-byes and stokvel splits."),
        new("dining", "Dining", "Hospitality", Icons.Material.Rounded.Restaurant, "Tables, tabs and the kitchen."),
        new("smartdine", "SmartDine", "Hospitality", Icons.Material.Rounded.QrCode2, "Guests order and pay from a QR code at the table."),
        new("laundry", "Laundry", "Services", Icons.Material.Rounded.LocalLaundryService, "Laundry tickets, collection and delivery."),
        new("hire", "Hire", "Services", Icons.Material.Rounded.EventAvailable, "Assets hired out, bookings and returns."),
        new("workforce", "Times", "People", Icons.Material.Rounded.Schedule, "Clocking, leave and loans for the team."),
        new("payroll", "Payroll", "People", Icons.Material.Rounded.Payments, "Pay runs and payslips from clocked time (needs Times)."),
        new("ai-images", "AI images", "Extras", Icons.Material.Rounded.AutoAwesome, "Product pictures made from a name."),
    ];
}
