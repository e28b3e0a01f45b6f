/*
 * Holds one sort key, an untyped expression that SortExpressionSet passes to Queryable ordering
 * methods, so it must be an Expression<Func<T, TKey>>, together with its direction.
 */
namespace ValsaRio.Persistence
{
    using System.Linq.Expressions;

    public class SortExpression
    {
        public SortExpression(Expression expression, bool isAscending = true)
        {
            Expression = expression;
            IsAscending = isAscending;
        }

        public bool IsAscending { get;  set; }
        public Expression Expression { get; set; }
    }
}
