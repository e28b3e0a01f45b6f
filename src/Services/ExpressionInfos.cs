/*
 * Carry a resolved member-access expression and the PropertyInfo of the last path segment from
 * ExpressionBuilder to the IExpressionType handlers, where the property's type picks the handler.
 * FilterInfo also carries the operation code and the raw text value, which the builder sets after
 * construction.
 */
using System.Reflection;
using System.Linq.Expressions;

namespace ValsaRio.Persistence.Services
{
    internal class SortInfo
    {
        public SortInfo(Expression accessExpression, PropertyInfo property)
        {
            AccessExpression = accessExpression;
            Property = property;
        }

        public Expression AccessExpression { get; set; }
        public PropertyInfo Property { get; set; }        
    }

    internal class FilterInfo
    {
        public FilterInfo(Expression accessExpression, PropertyInfo property)
        {
            AccessExpression = accessExpression;
            Property = property;
        }

        public Expression AccessExpression { get; set; }
        public PropertyInfo Property { get; set; }
        public string Operation { get; set; } = string.Empty;
        public string Value { get; set; } = string.Empty;
    }

}
