namespace belvaTo.Admin.Shared.Features.Expenses;

/// <summary>The kinds an expense is recorded under: the value stored, and the label shown.</summary>
public static class ExpenseCategories
{
    public static readonly (string Value, string Label)[] All =
    [
        ("Rent", "Rent"),
        ("Utilities", "Electricity, water & utilities"),
        ("Salaries", "Salaries & wages"),
        ("Insurance", "Insurance"),
        ("Subscriptions", "Subscriptions & software"),
        ("Transport", "Transport & fuel"),
        ("Repairs", "Repairs & maintenance"),
        ("Supplies", "Shop supplies & cleaning"),
        ("BankCharges", "Bank charges"),
        ("Other", "Other"),
    ];
}
