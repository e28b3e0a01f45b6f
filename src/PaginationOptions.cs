/*
 * Carries paging and sorting input for PaginatedData.FromQuery, where PageNumber counts from zero.
 */
namespace ValsaRio.Persistence
{
    public class PaginationOptions<T>
    {
        public int PageSize { get; set; }
        public int PageNumber { get; set; }
        public SortExpressionSet<T>? SortExpressionSet { get; set; }

        public string State { get; set; } = string.Empty;
    }
}
