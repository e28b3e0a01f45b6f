/*
 * Applies a list of sort keys to a query, using the first key as the primary order and each later
 * key as a tie-breaker, in list order.
 */
using System.Collections.Generic;

namespace ValsaRio.Persistence
{
    using System.Linq;
    using System.Linq.Expressions;

    public class SortExpressionSet<T>
    {
        public SortExpressionSet(IEnumerable<SortExpression>? sortExpressions)
        {
            SortExpressions = sortExpressions;
        }

        public IEnumerable<SortExpression>? SortExpressions { get; set; }

        public TQuery Apply<TQuery>(TQuery query) where TQuery : IQueryable<T>
        {
            IOrderedQueryable<T>? orderedQuery = null;
            foreach (var expression in SortExpressions ?? Enumerable.Empty<SortExpression>())
            {
                // Dynamic binding lets the runtime choose the generic Queryable method from the
                // lambda's actual type and so bind the key type that Expression hides; a value
                // that is not a matching lambda fails at run time.
                dynamic sortExpression = expression.Expression;
                if (orderedQuery == null)
                {
                    if (expression.IsAscending)
                    {
                        orderedQuery = Queryable.OrderBy(query, sortExpression);
                    }
                    else
                    {
                        orderedQuery = Queryable.OrderByDescending(query, sortExpression);
                    }
                }
                else if (expression.IsAscending)
                {
                    orderedQuery = Queryable.ThenBy(orderedQuery, sortExpression);
                }
                else
                {
                    orderedQuery = Queryable.ThenByDescending(orderedQuery, sortExpression);
                }
            }

            // The ordered query is returned only when it is a TQuery; otherwise, and when there
            // are no keys, the original query comes back without any ordering.
            return orderedQuery is TQuery result ? result : query;
        }
    }
}
