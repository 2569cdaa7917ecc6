using System.Linq.Expressions;

namespace Sytetor.Backup.Desktop.FileSystem.Component.FileSystemEntryFilterer
{
    /// <summary>
    /// Joins a predicate with a term over the queryable and a search item. The term's search-item
    /// parameter is given its default value: the filterer's terms read the item they captured.
    /// </summary>
    internal static class PredicateExtensions
    {
        public static Expression<Func<TQueryable, bool>> OrWith<TQueryable, TSearchItem>(this Expression<Func<TQueryable, bool>> predicate, Expression<Func<TQueryable, TSearchItem, bool>> term)
            => Expression.Lambda<Func<TQueryable, bool>>(Expression.OrElse(predicate.Body, Bind(predicate, term)), predicate.Parameters);

        public static Expression<Func<TQueryable, bool>> AndWith<TQueryable, TSearchItem>(this Expression<Func<TQueryable, bool>> predicate, Expression<Func<TQueryable, TSearchItem, bool>> term)
            => Expression.Lambda<Func<TQueryable, bool>>(Expression.AndAlso(predicate.Body, Bind(predicate, term)), predicate.Parameters);

        private static Expression Bind<TQueryable, TSearchItem>(Expression<Func<TQueryable, bool>> predicate, Expression<Func<TQueryable, TSearchItem, bool>> term)
            => new Rebinder(term.Parameters[0], predicate.Parameters[0], term.Parameters[1], Expression.Default(typeof(TSearchItem))).Visit(term.Body);

        private sealed class Rebinder(ParameterExpression queryable, Expression queryableTarget, ParameterExpression item, Expression itemTarget) : ExpressionVisitor
        {
            protected override Expression VisitParameter(ParameterExpression node)
                => node == queryable ? queryableTarget : node == item ? itemTarget : node;
        }
    }
}
