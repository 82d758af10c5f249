// Stand-in for the maker's package RalraTra.EntityFramework, which no registry serves: the query
// rules that its repositories share (include, filter, soft delete, tracking, sort, search, paging
// and key lookup), over any EF Core provider.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using RalraTra.Common.Paging;
using RalraTra.Primitives.Types.Interfaces;

namespace RalraTra.EntityFramework.Repository;

internal static class QueryRules
{
    /// <summary>The entity set with include and filter applied, soft-deleted rows and tracking left out unless asked for.</summary>
    public static IQueryable<T> Query<T>(DbContext context, Func<IQueryable<T>, IIncludableQueryable<T, object>> include,
        Expression<Func<T, bool>> where, bool trackable, bool getSoftDeleted) where T : class
    {
        IQueryable<T> query = context.Set<T>();
        if (!trackable) query = query.AsNoTracking();
        if (include != null) query = include(query);
        if (where != null) query = query.Where(where);
        if (!getSoftDeleted && typeof(ISoftDeletable).IsAssignableFrom(typeof(T)))
            query = query.Where(x => !((ISoftDeletable)x).IsDeleted);
        return query;
    }

    /// <summary>Entries "Field" or "Field desc", applied in order; a field the entity lacks is ignored.</summary>
    public static IQueryable<T> Sort<T>(IQueryable<T> query, IEnumerable<string> orderBy)
    {
        var first = true;
        foreach (var entry in orderBy ?? [])
        {
            var parts = (entry ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var property = parts.Length == 0 ? null : FindProperty<T>(parts[0]);
            if (property == null) continue;

            var descending = parts.Length > 1 && parts[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
            var x = Expression.Parameter(typeof(T), "x");
            var method = (first ? nameof(Queryable.OrderBy) : nameof(Queryable.ThenBy)) + (descending ? "Descending" : string.Empty);
            query = query.Provider.CreateQuery<T>(Expression.Call(typeof(Queryable), method, [typeof(T), property.PropertyType],
                query.Expression, Expression.Quote(Expression.Lambda(Expression.Property(x, property), x))));
            first = false;
        }
        return query;
    }

    /// <summary>
    /// Entries "Field:text"; a row matches when every entry does: a string field contains the text,
    /// ignoring case, any other field equals the text converted to its type.
    /// </summary>
    public static IQueryable<T> Search<T>(IQueryable<T> query, IEnumerable<string> search)
    {
        foreach (var entry in search ?? [])
        {
            var separator = (entry ?? string.Empty).IndexOf(':');
            var property = separator < 0 ? null : FindProperty<T>(entry[..separator].Trim());
            if (property == null) continue;

            var text = entry[(separator + 1)..];
            var x = Expression.Parameter(typeof(T), "x");
            var member = Expression.Property(x, property);
            Expression match;
            if (property.PropertyType == typeof(string))
            {
                match = Expression.AndAlso(Expression.NotEqual(member, Expression.Constant(null, typeof(string))),
                    Expression.Call(Expression.Call(member, nameof(string.ToLower), Type.EmptyTypes), nameof(string.Contains), Type.EmptyTypes,
                        Expression.Constant(text.ToLowerInvariant())));
            }
            else
            {
                var value = ConvertTo(text, property.PropertyType);
                match = value == null ? Expression.Constant(false) : Expression.Equal(member, Expression.Constant(value, property.PropertyType));
            }
            query = query.Where(Expression.Lambda<Func<T, bool>>(match, x));
        }
        return query;
    }

    /// <summary>The row whose key equals the id converted to the key's type; null where the id does not convert.</summary>
    public static Expression<Func<T, bool>> ById<T>(DbContext context, object id)
    {
        var key = context.Model.FindEntityType(typeof(T))!.FindPrimaryKey()!.Properties[0];
        var value = ConvertTo(id, key.ClrType);
        if (value == null) return null;

        var x = Expression.Parameter(typeof(T), "x");
        return Expression.Lambda<Func<T, bool>>(Expression.Equal(Expression.Property(x, key.PropertyInfo!), Expression.Constant(value, key.ClrType)), x);
    }

    /// <summary>Counts every matching row, then answers the page that the paging options ask for.</summary>
    public static async Task<PagedResult<TResult>> PageAsync<T, TResult>(IQueryable<T> query, PagingOptions pagingOptions,
        Func<IQueryable<T>, Task<List<TResult>>> load, CancellationToken cancellationToken)
    {
        var total = await query.CountAsync(cancellationToken);
        if (pagingOptions?.Offset is int offset) query = query.Skip(offset);
        if (pagingOptions?.Limit is int limit) query = query.Take(limit);
        var items = await load(query);

        return new PagedResult<TResult>
        {
            Items = items,
            Offset = pagingOptions?.Offset,
            Limit = pagingOptions?.Limit,
            ItemsCount = items.Count,
            TotalItemsCount = total
        };
    }

    private static PropertyInfo FindProperty<T>(string name) =>
        typeof(T).GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);

    private static object ConvertTo(object value, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (value == null || type.IsInstanceOfType(value)) return value;

        var text = value.ToString();
        try
        {
            if (type == typeof(Guid)) return Guid.Parse(text!);
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return null;
        }
    }
}

internal static class RepositoryRows
{
    /// <summary>The row whose key is the id; null where there is none or the id does not convert.</summary>
    public static Task<T> FindAsync<T>(DbContext context, object id, Func<IQueryable<T>, IIncludableQueryable<T, object>> include,
        bool trackable, bool getSoftDeleted, CancellationToken cancellationToken) where T : class
    {
        var byId = QueryRules.ById<T>(context, id);
        return byId == null ? Task.FromResult<T>(null) : QueryRules.Query(context, include, byId, trackable, getSoftDeleted).FirstOrDefaultAsync(cancellationToken);
    }

    public static async Task<T> SaveAsync<T>(DbContext context, T entity, EntityState state, CancellationToken cancellationToken) where T : class
    {
        context.Entry(entity).State = state;
        await context.SaveChangesAsync(cancellationToken);
        return entity;
    }

    /// <summary>Sets IsDeleted on a soft-deletable row unless purging, else removes it; answers the row, or null where none has the id.</summary>
    public static async Task<T> DeleteAsync<T>(DbContext context, object id, bool purge, CancellationToken cancellationToken) where T : class
    {
        var entity = await FindAsync<T>(context, id, null, true, true, cancellationToken);
        if (entity == null) return null;

        if (!purge && entity is ISoftDeletable softDeletable) softDeletable.IsDeleted = true;
        else context.Remove(entity);

        await context.SaveChangesAsync(cancellationToken);
        return entity;
    }
}
