/*
 * Wraps one page of query results together with the count of every row the whole query matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ValsaRio.Persistence
{
    public class PaginatedData<T>
    {
        public int TotalCount { get; set; }

        public IEnumerable<T> Data { get; set; }
        public string CurrentState { get; set; } = string.Empty;

        public string NextState { get; set; } = string.Empty;

        /// <summary>
        /// Sorting runs first so that paging follows the requested order. TotalCount is computed at
        /// once over the whole sorted query, while Data stays a deferred query. Pages start at
        /// zero, so PageNumber 2 with PageSize 10 skips 20 rows and takes rows 21 to 30.
        /// </summary>
        public static PaginatedData<T> FromQuery(IQueryable<T> query, PaginationOptions<T>? options = null)
        {
            options ??= new PaginationOptions<T>();

            if (options.SortExpressionSet is not null)
            {
                query = options.SortExpressionSet.Apply(query);
            }

            return new PaginatedData<T>
            {
                TotalCount = query.Count(),
                Data = options.PageSize <= 0 ? query : query.Skip(options.PageNumber * options.PageSize).Take(options.PageSize)
            };
        }
    }
}
