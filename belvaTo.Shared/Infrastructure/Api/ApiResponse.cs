namespace belvaTo.Shared.Infrastructure.Api;

/// <summary>The envelope every API answer comes in.</summary>
public class ApiResponse<T>
{
    public bool Success { get; set; }
    public T? Data { get; set; }
    public string? Message { get; set; }
    public List<string>? Errors { get; set; }
    /// <summary>A refusal the client acts on, e.g. "BELOW_COST"; null otherwise.</summary>
    public string? ErrorCode { get; set; }
}

/// <summary>One page of a longer list.</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = [];
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
