/*
 * Shapes of the analytics responses. The dashboard bundles top insights, the anomaly feed and
 * stock health counts, and each feed pairs its items with a count.
 */
namespace belvaTo.Shared.Models.DTOs;

/// <summary>The analytics overview: top insights, open anomalies, stock health.</summary>
public class AnalyticsDashboardDto
{
    public List<InsightDto> TopInsights { get; set; } = [];
    /// <summary>
    /// Nested objects and lists start non-null, so a reply that omits them still reads as empty
    /// rather than null.
    /// </summary>
    public AnomalyFeedDto Anomalies { get; set; } = new();
    public InventoryHealthDto Inventory { get; set; } = new();
}

public class InsightDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>"Unread", "Read" or "Dismissed".</summary>
    public string Status { get; set; } = "Unread";
    public DateTime CreatedAt { get; set; }
}

public class InsightFeedDto
{
    public List<InsightDto> Items { get; set; } = [];
    public int UnreadCount { get; set; }
}

public class AnomalyDto
{
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>
    /// Empty by default, and no set of values is fixed here.
    /// </summary>
    public string Severity { get; set; } = "";
    /// <summary>"Open" or "Resolved".</summary>
    public string Status { get; set; } = "Open";
    public DateTime CreatedAt { get; set; }
}

public class AnomalyFeedDto
{
    public List<AnomalyDto> Items { get; set; } = [];
    public int OpenCount { get; set; }
}

public class InventoryHealthDto
{
    public int LowStockCount { get; set; }
    public int OutOfStockCount { get; set; }
}
