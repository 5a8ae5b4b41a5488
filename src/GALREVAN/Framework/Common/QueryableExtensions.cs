/*
 * Builds LINQ expression trees from comma-separated names matched case-insensitively to T's public
 * instance properties. ApplySorting chains OrderBy and ThenBy calls, and SelectMembers projects to
 * a new T that copies only the named properties. Both only extend the query's expression, so a
 * provider such as EF Core can translate them.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace GALREVAN.Framework.Common
{
    public static class QueryableExtensions
    {
        private const BindingFlags PropertyFlags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;

        public static IQueryable<T> ApplySorting<T>(this IQueryable<T> source, string sort)
        {
            var first = true;
            // A null sort throws, and an empty one returns source unchanged; "-Priority, name
            // ,Bogus" gives OrderByDescending(Priority), then ThenBy(Name), with Bogus skipped.
            foreach (var item in sort.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var descending = item.StartsWith("-");
                var property = typeof(T).GetProperty(item.TrimStart('+', '-'), PropertyFlags);
                if (property == null)
                {
                    // An unknown name leaves first true, so the next known name still starts with
                    // OrderBy.
                    continue;
                }

                var parameter = Expression.Parameter(typeof(T), "x");
                var keySelector = Expression.Lambda(Expression.Property(parameter, property), parameter);
                var methodName = (first ? "OrderBy" : "ThenBy") + (descending ? "Descending" : "");
                source = source.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), methodName,
                    new[] { typeof(T), property.PropertyType }, source.Expression, Expression.Quote(keySelector)));
                first = false;
            }

            return source;
        }

        public static IQueryable<T> SelectMembers<T>(this IQueryable<T> source, string fields)
        {
            var parameter = Expression.Parameter(typeof(T), "x");
            // Unknown or read-only names are dropped and a repeated name is bound once, so
            // "Id,Name" gives new T { Id = x.Id, Name = x.Name }; T needs a public parameterless
            // constructor, and every unlisted property keeps its default.
            var bindings = fields.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(field => typeof(T).GetProperty(field, PropertyFlags))
                .Where(property => property != null && property.CanWrite)
                .Distinct()
                .Select(property => Expression.Bind(property, Expression.Property(parameter, property)));
            var selector = Expression.Lambda<Func<T, T>>(Expression.MemberInit(Expression.New(typeof(T)), bindings), parameter);

            return source.Select(selector);
        }
    }
}
