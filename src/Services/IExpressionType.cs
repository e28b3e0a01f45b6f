using System.Linq.Expressions;
using System.Reflection.Emit;

namespace ValsaRio.Persistence.Services;

/// <summary>
/// Represents an expression type.
/// </summary>
internal interface IExpressionType {
    /// <summary>
    /// The expression type.
    /// </summary>
    Type Type { get; }

    /// <summary>
    /// Returns the value expression for the filter.
    /// </summary>
    /// <param name="filterInfo">The filter info.</param>
    Expression GetValueExpression(FilterInfo filterInfo);

    /// <summary>
    /// Returns the filter expression for the operator.
    /// </summary>
    /// <param name="filterInfo">The filter info.</param>
    Expression GetFilterExpression(FilterInfo filterInfo);
    
    /// <summary>
    /// Returns the sort expression for the direction.
    /// </summary>
    /// <typeparam name="TModel">The model type.</typeparam>
    /// <param name="sortInfo">The sort info.</param>
    /// <param name="modelParameterExpression">The model parameter expression.</param>
    Expression? GetSortExpression<TModel>(SortInfo sortInfo, ParameterExpression modelParameterExpression);
}
