// Stand-in for the maker's package RalraTra.EntityFramework, which no registry serves: the EF Core
// repository that takes and answers entities (or what a select makes of them).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using RalraTra.Common.Paging;

namespace RalraTra.EntityFramework.Repository.Net6;

public class RepositoryAsync<TEntity, TDBContext> : V2.Interfaces.IRepositoryAsync<TEntity, TDBContext>
    where TEntity : class
    where TDBContext : DbContext
{
    protected readonly TDBContext _context;

    public RepositoryAsync(TDBContext context)
    {
        _context = context;
    }

    public async Task<List<object>> GetAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Expression<Func<TEntity, object>> select = null, string orderBy = null, OrderDirection orderDirection = OrderDirection.Ascending, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default)
    {
        var query = QueryRules.Query(_context, include, where, trackable, getSoftDeleted);
        if (!string.IsNullOrEmpty(orderBy))
            query = QueryRules.Sort(query, [orderDirection == OrderDirection.Descending ? orderBy + " desc" : orderBy]);

        return select != null ? await query.Select(select).ToListAsync(cancellationToken) : [.. await query.ToListAsync(cancellationToken)];
    }

    public Task<PagedResult<object>> PagedAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Expression<Func<TEntity, object>> select = null, PagingOptions pagingOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default) =>
        PagedAsync<object>(include, where, select, pagingOptions, trackable, getSoftDeleted, cancellationToken);

    public Task<PagedResult<TResult>> PagedAsync<TResult>(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Expression<Func<TEntity, TResult>> select = null, PagingOptions pagingOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default) =>
        QueryRules.PageAsync(QueryRules.Query(_context, include, where, trackable, getSoftDeleted), pagingOptions,
            async page => select != null ? await page.Select(select).ToListAsync(cancellationToken) : [.. (await page.ToListAsync(cancellationToken)).Cast<TResult>()],
            cancellationToken);

    /// <summary>The row with that id, soft-deleted rows left out; null where there is none.</summary>
    public Task<TEntity> GetByIdAsync(string id, CancellationToken cancellationToken = default) =>
        RepositoryRows.FindAsync<TEntity>(_context, id, null, false, false, cancellationToken);

    public Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken = default) =>
        RepositoryRows.SaveAsync(_context, entity, EntityState.Added, cancellationToken);

    public Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default) =>
        RepositoryRows.SaveAsync(_context, entity, EntityState.Modified, cancellationToken);

    /// <summary>Sets IsDeleted on a soft-deletable row, removes any other; null where no row has the id.</summary>
    public Task<TEntity> SoftDeleteAsync(string id, CancellationToken cancellationToken = default) =>
        RepositoryRows.DeleteAsync<TEntity>(_context, id, purge: false, cancellationToken);
}
