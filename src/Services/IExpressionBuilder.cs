using System.Linq.Expressions;

namespace ValsaRio.Persistence.Services;

/// <summary>
/// Represents the interface for expression builder logic.
/// </summary>
/// <typeparam name="TModel">The model type.</typeparam>
public interface IExpressionBuilder<TModel> where TModel : class {
    /// <summary>
    /// Builds an order expression from the given search parameters.
    /// </summary>
    /// <param name="sortParts">The search parameter sort parts.</param>
    /// <param name="propertyMap">A dictionary which contains the property names to raw property POCO names.</param>
    SortExpressionSet<TModel> BuildSortExpressionSet(IEnumerable<SortPart> sortParts, Dictionary<string, string> propertyMap);

    /// <summary>
    /// Builds a filter expression from the given search parameters.
    /// </summary>
    /// <param name="filterParts">The search parameter filter parts.</param>
    /// <param name="propertyMap">A dictionary which contains the property names to raw property POCO names.</param>
    Expression<Func<TModel, bool>> BuildFilterExpression(IEnumerable<FilterPart> filterParts, Dictionary<string, string> propertyMap);
}
