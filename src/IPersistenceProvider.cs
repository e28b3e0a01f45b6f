using System.Linq.Expressions;

namespace ValsaRio.Persistence;

/// <summary>
/// Represents the interface for persistence providers.
/// </summary>
/// <typeparam name="T">The persistence model type.</typeparam>
public interface IPersistenceProvider<T> : IBasicPersistenceProvider<T>, IFileProvider where T : IPersistenceModel {
    /// <summary>
    /// Returns a paginated list of all entries.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<TResult>> GetAll<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, PaginationOptions<TResult>? options = null);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<TResult>? options = null);

    /// <summary>
    /// Returns a paginated list of all entries that match the given expression.
    /// </summary>
    /// <param name="predicate">The predicate.</param>
    /// <param name="options">The pagination options.</param>
    Task<PaginatedData<TResult>> FindByExpression<TResult>(Expression<Func<T, bool>> predicate, Expression<Func<T, IEnumerable<TResult>>> projection, PaginationOptions<TResult>? options = null);

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    Task<PaginatedData<T>> FindByElementMatch<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate, PaginationOptions<T>? options = null);

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    Task<T?> FindElementMatch<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate);

    /// <summary>
    /// Finds an entry based on an expression.
    /// </summary>
    /// <typeparam name="TResult">The result type.</typeparam>
    /// <param name="projection">The projection.</param>
    /// <param name="predicate">The predicate that is used to obtain the entry.</param>
    Task<TResult?> Find<TResult>(Expression<Func<T, IEnumerable<TResult>>> projection, Expression<Func<TResult, bool>> predicate);
}
