namespace belvaTo.Admin.Shared.Features.Inventory;

/// <summary>The movement types in the words the shop uses.</summary>
public static class StockMovementKinds
{
    /// <summary>A count correction reads by its direction: found more, or fewer than the system said.</summary>
    public static string Label(string type, int delta) => type switch
    {
        "StockIn" => "Stock received",
        "StockOut" => "Sold",
        "Damage" => "Damaged",
        "Shrinkage" => "Lost or stolen",
        "Return" => "Customer return",
        "SupplierReturn" => "Back to supplier",
        "Adjustment" => delta >= 0 ? "Count correction (found more)" : "Count correction (fewer)",
        _ => type,
    };
}

/// <summary>Why stock goes back to a supplier.</summary>
public static class SupplierReturnReasons
{
    public static readonly string[] All = ["Faulty", "Damaged on delivery", "Wrong part", "Not ordered", "Expired"];
}
