/*
 * Builds LINQ expression trees for sorting and filtering a TModel query from parts that name
 * dotted property paths. Each name is first translated through propertyMap, then resolved against
 * TModel's public instance properties into a member-access chain on one parameter. The type of the
 * last property in the chain picks an IExpressionType handler from ExpressionTypeFactory, and that
 * handler builds the sort lambda or the filter condition. Sort keys are collected into a
 * SortExpressionSet for SortExpressionSet.Apply, and filter conditions are joined with AndAlso
 * into one predicate lambda. An empty part list or any path that cannot be resolved yields null
 * rather than a partial result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace ValsaRio.Persistence.Services
{
    public class ExpressionBuilder<TModel> : IExpressionBuilder<TModel> where TModel : class
    {
        private readonly ExpressionTypeFactory expressionTypeFactory;

        /// <summary>
        /// Public instance properties of TModel. They are read once per builder and are the
        /// starting point of every path lookup.
        /// </summary>
        private readonly IEnumerable<PropertyInfo> mainModelProperties;

        public ExpressionBuilder()
        {
            this.expressionTypeFactory = new ExpressionTypeFactory();

            this.mainModelProperties = typeof(TModel).GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);
        }

        /// <summary>
        /// Returns null when there are no parts or when any path fails to resolve; handlers for
        /// unsupported property types throw InvalidOperationException instead.
        /// </summary>
        public SortExpressionSet<TModel>? BuildSortExpressionSet(IEnumerable<SortPart> sortParts, Dictionary<string,string> propertyMap)
        {
            if (sortParts.Count() == 0) 
            {
                return null;
            }

            var sortExpressions = new List<SortExpression>();
            // One parameter instance is shared by every access chain and every sort lambda,
            // because a lambda only works with the very parameter its body was built on.
            var modelParameterExpression = Expression.Parameter(typeof(TModel));
            

            foreach (var sortPart in sortParts)
            {
                var propertyName = sortPart.P;
                // The lookup key is the part's original name, compared with the dictionary's own
                // comparer, and unmapped names are used as given; for example, a map from "city"
                // to "Address.City" turns P "city" into that path.
                if(propertyMap.TryGetValue(sortPart.P, out string? value))
                {
                    propertyName = value;
                }
                var sortInfo = this.GetSortInfoFromPropertyPath(propertyName, this.mainModelProperties, modelParameterExpression);
                if (sortInfo is null)
                {
                    // One path that cannot be resolved discards the whole sort, not just that
                    // part.
                    return null;
                }

                var memberExpressionType = expressionTypeFactory
                    .GetExpressionType(sortInfo.Property.PropertyType, sortInfo.Property.Name);
                var expression = memberExpressionType
                    .GetSortExpression<TModel>(sortInfo, modelParameterExpression);
                // Handlers that return null, such as the collection handler, are skipped, so that
                // key takes no part in the ordering.
                if(expression is not null)
                {
                    // D set means descending, so the flag is negated; D true leads Apply to use
                    // OrderByDescending or ThenByDescending.
                    sortExpressions.Add(new SortExpression(expression, !sortPart.D));
                }
            }

            return new SortExpressionSet<TModel>(sortExpressions);
        }

        /// <summary>
        /// Returns a predicate that requires every part to hold, or null when there are no parts or
        /// a path fails to resolve; unsupported types, unknown operation codes and values that
        /// cannot be parsed throw from the handlers instead.
        /// </summary>
        public Expression<Func<TModel, bool>>? BuildFilterExpression(IEnumerable<FilterPart> filterParts, Dictionary<string, string> propertyMap)
        {
            if (filterParts.Count() == 0)
            {
                return null;
            }

            var modelParameterExpression = Expression.Parameter(typeof(TModel), "x");
            Expression? accumulatedExpression = null;

            foreach (var filterPart in filterParts)
            {
                var propertyName = filterPart.P;
                if (propertyMap.TryGetValue(filterPart.P, out string? value))
                {
                    propertyName = value;
                }
                var filterInfo = this.GetFilterInfoFromPropertyPath(propertyName, this.mainModelProperties, modelParameterExpression);
                if (filterInfo is null)
                {
                    return null;
                }

                // Operation and Value are filled in after the lookup because the shared path
                // helper only knows the member, not the filter.
                filterInfo.Operation = filterPart.O;
                filterInfo.Value = filterPart.V;

                var memberExpressionType = expressionTypeFactory
                    .GetExpressionType(filterInfo.Property.PropertyType, filterInfo.Property.Name);

                var filterExpression = memberExpressionType
                    .GetFilterExpression(filterInfo);

                // Parts are joined left to right with short-circuit AND; for example, Name eq "Jo"
                // followed by Status eq "Active" gives x => x.Name == "Jo" && x.Status ==
                // Status.Active.
                accumulatedExpression = accumulatedExpression == null ? filterExpression : Expression.AndAlso(accumulatedExpression, filterExpression);
            }

            if (accumulatedExpression is null)
            {
                return null;
            }

            return Expression.Lambda<Func<TModel, bool>>(accumulatedExpression, modelParameterExpression);
        }        

        private SortInfo? GetSortInfoFromPropertyPath(string propertyPath, IEnumerable<PropertyInfo> modelProperties, ParameterExpression parameterExpression)
        {
            var result = PrepareFromPropertyPath(propertyPath, modelProperties, parameterExpression);

            return result is null ? null : new SortInfo(result.Value.AccessExpression, result.Value.Property);           
        }

        private FilterInfo? GetFilterInfoFromPropertyPath(string propertyPath, IEnumerable<PropertyInfo> modelProperties, ParameterExpression parameterExpression)
        {
            var result = PrepareFromPropertyPath(propertyPath, modelProperties, parameterExpression);

            return result is null ? null : new FilterInfo(result.Value.AccessExpression, result.Value.Property);            
        }

        /// <summary>
        /// Walks a dotted path one segment at a time, matching each segment against the current
        /// type's properties and extending the access chain. Returns the final access with the last
        /// segment's PropertyInfo, or null when any segment matches nothing, including an empty
        /// segment left by a doubled or trailing dot.
        /// </summary>
        private (Expression AccessExpression, PropertyInfo Property)? PrepareFromPropertyPath(string propertyPath, IEnumerable<PropertyInfo> modelProperties, ParameterExpression parameterExpression)
        {
            Expression expression = parameterExpression;
            int firstDotPosition;
            PropertyInfo currentPropertyInfo;

            do
            {
                firstDotPosition = propertyPath.IndexOf(".", StringComparison.Ordinal);
                string propertyName = firstDotPosition < 0 ? propertyPath : propertyPath.Substring(0, firstDotPosition);
                // Matching ignores case, so if two properties differ only by case, the first one
                // that reflection lists wins.
                currentPropertyInfo = modelProperties.FirstOrDefault(pi => pi.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase));

                if (currentPropertyInfo == null)
                {
                    return null;
                }

                // For "Address.City" this yields x.Address after the first pass and x.Address.City
                // after the second.
                expression = Expression.Property(expression, currentPropertyInfo);

                if (firstDotPosition < 0)
                {
                    break;
                }

                // The next segment is looked up among the public instance properties of the type
                // of the property just matched.
                modelProperties = currentPropertyInfo.PropertyType.GetTypeInfo().GetProperties(BindingFlags.Instance | BindingFlags.Public);
                propertyPath = propertyPath.Substring(firstDotPosition + 1);
            } while (firstDotPosition >= 0);

            return (expression, currentPropertyInfo);
           
        }
    }
}
