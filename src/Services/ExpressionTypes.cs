/*
 * Maps a member's CLR type to an IExpressionType handler that builds expression trees for
 * filtering and sorting on that member. ExpressionTypeFactory picks the handler from the property
 * type, and wraps nullable and collection types around the handler of their inner type.
 * BaseExpressionType<T> does the shared work: it parses the filter text into a typed constant,
 * maps a short operation code to a comparison or a string method call, and wraps a member access
 * into a typed sort lambda. The enum and string handlers only supply the parsing step, while
 * ListExpressionType builds membership filters and no sort expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace ValsaRio.Persistence.Services
{
    internal class ExpressionTypeFactory
    {
        /// <summary>
        /// propertyName appears only in error messages. Any type that no branch below handles ends
        /// in InvalidOperationException.
        /// </summary>
        public IExpressionType GetExpressionType(Type propertyType, string propertyName)
        {
            var typeCode = Type.GetTypeCode(propertyType);
            // Enums are checked before the type-code switch because Type.GetTypeCode reports an
            // enum's underlying integer code, so an int-backed enum would otherwise get the int
            // handler. The generic enum handler is built by reflection for the concrete enum type.
            if (propertyType.IsEnum)
            {
                var enumType = Activator.CreateInstance(typeof(EnumExpressionType<>).MakeGenericType(propertyType)) as IExpressionType;
                if (enumType is null)
                {
                    throw new InvalidOperationException(
                        $"The type {typeCode} is not supported for sorting or filtering for the property {propertyName}");
                }
                else
                {
                    return enumType;
                }

            }

            // Nullable value types report TypeCode.Object, so they are resolved in the Object
            // branch together with Guid and collections.
            switch (typeCode)
            {
                case TypeCode.String:
                    return new StringExpressionType();
                case TypeCode.Boolean:
                    return new BoolExpressionType();
                case TypeCode.Int32:
                    return new IntExpressionType();
                case TypeCode.Int64:
                    return new LongExpressionType();
                case TypeCode.Double:
                    return new DoubleExpressionType();
                case TypeCode.DateTime:
                    return new DateTimeExpressionType();
                case TypeCode.Object:

                    if (propertyType == typeof(Guid))
                    {
                        return new GuidExpressionType();
                    }
                    else if (propertyType == typeof(Guid?))
                    {
                        return new NullableExpressionType<Guid>(new GuidExpressionType());
                    }
                    else if (propertyType == typeof(DateTime?))
                    {
                        return new NullableExpressionType<DateTime>(new DateTimeExpressionType());
                    }
                    else if (propertyType == typeof(int?))
                    {
                        return new NullableExpressionType<int>(new IntExpressionType());
                    }
                    else if (propertyType == typeof(double?))
                    {
                        return new NullableExpressionType<double>(new DoubleExpressionType());
                    }
                    else if (propertyType == typeof(bool?))
                    {
                        return new NullableExpressionType<bool>(new BoolExpressionType());
                    }
                    // Other nullable structs, such as long? and nullable enums, wrap the handler of
                    // their underlying type.
                    else if (Nullable.GetUnderlyingType(propertyType) is Type underlyingType)
                    {
                        // The wrapper is created by reflection over the underlying type and
                        // receives the handler that a recursive call resolves for that type.
                        return (IExpressionType)Activator.CreateInstance(typeof(NullableExpressionType<>).MakeGenericType(underlyingType), this.GetExpressionType(underlyingType, propertyName))!;
                    }
                    // is a list?
                    else if (propertyType.IsGenericType && propertyType.IsAssignableTo(typeof(ICollection)) && propertyType.GenericTypeArguments.Length == 1)
                    {
                        // Only single-argument generic types that also implement non-generic
                        // ICollection reach this point; for example, List<int> gets a
                        // ListExpressionType around the int handler. The element handler is
                        // resolved recursively, so an unsupported element type throws too.
                        return new ListExpressionType(this.GetExpressionType(propertyType.GenericTypeArguments[0], propertyName));
                    }
                    // Any other type coded as Object falls through to the exception below.
                    break;
            }

            throw new InvalidOperationException($"The type {typeCode} is not supported for sorting or filtering for the property {propertyName}");
        }
    }

    /// <summary>
    /// Filters a collection member by whether it holds one parsed element value; the inner handler
    /// supplies both the element type and the parsing.
    /// </summary>
    internal class ListExpressionType : IExpressionType
    {
        private IExpressionType innnerExpressionType;

        public ListExpressionType(IExpressionType innnerExpressionType)
        {
            this.innnerExpressionType = innnerExpressionType;
        }
        public Type Type => typeof(ICollection);

        /// <summary>
        /// Parses Value as a single element, so for a List&lt;string&gt; member "red" becomes a
        /// string constant.
        /// </summary>
        public Expression GetValueExpression(FilterInfo filterInfo)
        {
            return innnerExpressionType.GetValueExpression(filterInfo);
        }

        public Expression GetFilterExpression(FilterInfo filterInfo)
        {
            var constantExpression = GetValueExpression(filterInfo);
            // Contains is taken from ICollection<E>, where E is the inner handler's Type, so the
            // call is bound to the interface method and the member access serves as the instance.
            var containsMethod = typeof(ICollection<>)
                .MakeGenericType(innnerExpressionType.Type)
                .GetRuntimeMethods()
                .FirstOrDefault(mi=> mi.Name == "Contains");
            if (containsMethod is null)
            {
                throw new InvalidOperationException(
                        $"Error getting expression for filter type, the operation {filterInfo.Operation} is not supported.");
            }

            // Only ct and nct are accepted, ignoring case; ct with "red" on a List<string> Tags
            // member builds x.Tags.Contains("red"), and nct wraps that in Not.
            switch (filterInfo.Operation.ToLowerInvariant())
            {
                case "ct":                    
                    return Expression.Call(filterInfo.AccessExpression, containsMethod, constantExpression);
                case "nct":
                    return Expression.Not(Expression.Call(filterInfo.AccessExpression, containsMethod, constantExpression));
                default:
                    throw new InvalidOperationException(
                        $"Error getting expression for filter type, the operation {filterInfo.Operation} is not supported.");
            }
        }

        /// <summary>
        /// Returns null, which BuildSortExpressionSet skips, so sorting on a collection member adds
        /// no ordering.
        /// </summary>
        public Expression GetSortExpression<TModel>(SortInfo sortInfo, ParameterExpression modelParameterExpression)
        {
            return null;
        }
    }
    /// <summary>
    /// Shared handler logic for a scalar type T; subclasses supply only GetFilterValue, which turns
    /// the filter text into a T and may throw when it cannot.
    /// </summary>
    internal abstract class BaseExpressionType<T> : IExpressionType
    {
        public Type Type => typeof(T);

        public abstract T GetFilterValue(string value);

        public Expression GetValueExpression(FilterInfo filterInfo)
        {
            // Expression.Constant(object) takes its type from the runtime value, or object when
            // the value is null, so the Convert gives the right-hand side the static type T that
            // the comparisons below expect.
            var constantExpression = Expression.Constant(GetFilterValue(filterInfo.Value));

            return Expression.Convert(constantExpression, typeof(T));
        }

        public Expression GetFilterExpression(FilterInfo filterInfo)
        {
            // The value is parsed before the operation code is examined, so a value the handler
            // cannot parse throws here for every code.
            var constantExpression = GetValueExpression(filterInfo);
            // An untyped null constant, used only by in and nn, which compare the member with null
            // and ignore the parsed value.
            var nullConstant = Expression.Constant(null);          

            // Codes are matched ignoring case; for example, eq with Value "Jo" on a string Name
            // member builds x.Name == "Jo".
            switch (filterInfo.Operation.ToLowerInvariant())
            {
                case "in":                   
                    return Expression.Equal(filterInfo.AccessExpression, nullConstant);                  

                case "nn":                    
                    return Expression.NotEqual(filterInfo.AccessExpression, nullConstant);                    

                case "eq":
                    return Expression.Equal(filterInfo.AccessExpression, constantExpression);

                case "ne":
                    return Expression.NotEqual(filterInfo.AccessExpression, constantExpression);                    

                case "lt":
                    return Expression.LessThan(filterInfo.AccessExpression, constantExpression);

                case "le":
                    return Expression.LessThanOrEqual(filterInfo.AccessExpression, constantExpression);

                case "gt":
                    return Expression.GreaterThan(filterInfo.AccessExpression, constantExpression);

                case "ge":
                    return Expression.GreaterThanOrEqual(filterInfo.AccessExpression, constantExpression);

                case "ct":
                    // Each string method is found by name, taking the first method of that name
                    // that reflection lists for string, and the member access is the instance it
                    // is called on.
                    return Expression.Call(filterInfo.AccessExpression, typeof(string).GetRuntimeMethods().FirstOrDefault(mi=> mi.Name == "Contains"), constantExpression);

                case "nct":
                    return Expression.Not(Expression.Call(filterInfo.AccessExpression, typeof(string).GetRuntimeMethods().FirstOrDefault(mi => mi.Name == "Contains"), constantExpression));

                case "sw":
                    return Expression.Call(filterInfo.AccessExpression, typeof(string).GetRuntimeMethods().FirstOrDefault(mi => mi.Name == "StartsWith"), constantExpression);

                case "ew":
                    return Expression.Call(filterInfo.AccessExpression, typeof(string).GetRuntimeMethods().FirstOrDefault(mi => mi.Name == "EndsWith"), constantExpression);

                default:
                    throw new InvalidOperationException(
                        $"Error getting expression for filter type, the operation {filterInfo.Operation} is not supported.");
            }
        }

        public Expression GetSortExpression<TModel>(SortInfo sortInfo, ParameterExpression modelParameterExpression)
        {
            // The lambda reuses the parameter the access chain was built on and requires the
            // access to be of type T exactly, so a string Name member gives x => x.Name as
            // Func<TModel, string>.
            return Expression.Lambda<Func<TModel, T>>(sortInfo.AccessExpression, modelParameterExpression);
        }
    }   

    internal class EnumExpressionType<TEnum> : BaseExpressionType<TEnum> where TEnum : struct
    {
        public override TEnum GetFilterValue(string value)
        {
            // This TryParse overload matches member names case-sensitively and also accepts
            // numeric strings, even ones that match no member; anything else throws
            // ArgumentException, which BuildFilterExpression does not catch.
            if (Enum.TryParse<TEnum>(value, out TEnum res))
            {
                return res;
            }
            else
            {
                throw new ArgumentException("Value is not a valid enum");
            }                      
        }
    }    

    internal class StringExpressionType : BaseExpressionType<string>
    {
        public override string GetFilterValue(string value)
        {
            // The filter text is used unchanged as the comparison value.
            return value;
        }
    }    

   
}
