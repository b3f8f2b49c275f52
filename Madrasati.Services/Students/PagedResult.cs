namespace Madrasati.Services.Students;

/// <summary>
/// PageSize must be above zero. For example, 45 items at 20 per page gives 3 pages.
/// </summary>
public record PagedResult<T>(
    IReadOnlyList<T> Items,
    int TotalCount,
    int PageNumber,
    int PageSize)
{
    /// <summary>Always <c>&gt;= 1</c> so navigation and next/previous logic cannot break when the page is empty.</summary>
    public int TotalPages => Math.Max(1, (int)Math.Ceiling((double)TotalCount / PageSize));
}
