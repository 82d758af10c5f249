// Stand-in for the maker's package RalraTra.EntityFramework, which no registry serves: the EF Core
// repositories that take entities and answer models (mapped by the function the caller passes,
// e.g. AutoMapper's Map or a projection mapper's ToModel, wherever no select is given).
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Interfaces;

namespace RalraTra.EntityFramework.Repository;

public class RepositoryAsync<TId, TEntity, TModel, TDBContext> : IRepositoryAsync<TId, TEntity, TModel, TDBContext>
    where TEntity : class
    where TDBContext : DbContext
{
    protected readonly TDBContext _context;
    private readonly Func<TEntity, TModel> _map;

    public RepositoryAsync(TDBContext context, Func<TEntity, TModel> map)
    {
        _context = context;
        _map = map;
    }

    public async Task<List<TModel>> GetAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Func<TEntity, TModel> select = null, SortOptions<TEntity, TModel> sortOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default)
    {
        var query = QueryRules.Sort(QueryRules.Query(_context, include, where, trackable, getSoftDeleted), sortOptions?.OrderBy);
        return (await query.ToListAsync(cancellationToken)).Select(select ?? _map).ToList();
    }

    public async Task<TModel> GetByIdAsync(TId id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default) =>
        Map(await RepositoryRows.FindAsync(_context, id, include, trackable, getSoftDeleted, cancellationToken));

    public async Task<TModel> GetSingleOrDefaultAsync(Expression<Func<TEntity, bool>> where = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default) =>
        Map(await QueryRules.Query(_context, include, where, trackable, getSoftDeleted).SingleOrDefaultAsync(cancellationToken));

    public async Task<TModel> GetFirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default) =>
        Map(await QueryRules.Query(_context, include, predicate, trackable, getSoftDeleted).FirstOrDefaultAsync(cancellationToken));

    public Task<PagedResult<TModel>> PagedAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Func<TEntity, TModel> select = null, PagingOptions pagingOptions = null, SearchOptions<TEntity, TModel> searchOptions = null, SortOptions<TEntity, TModel> sortOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default)
    {
        var query = QueryRules.Query(_context, include, where, trackable, getSoftDeleted);
        query = QueryRules.Sort(QueryRules.Search(query, searchOptions?.Search), sortOptions?.OrderBy);
        return QueryRules.PageAsync(query, pagingOptions,
            async page => (await page.ToListAsync(cancellationToken)).Select(select ?? _map).ToList(), cancellationToken);
    }

    public async Task<TModel> CreateAsync(TEntity entity, CancellationToken cancellationToken = default) =>
        _map(await RepositoryRows.SaveAsync(_context, entity, EntityState.Added, cancellationToken));

    public async Task<TModel> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default) =>
        _map(await RepositoryRows.SaveAsync(_context, entity, EntityState.Modified, cancellationToken));

    /// <summary>Sets IsDeleted on a soft-deletable row, removes any other; null where no row has the id.</summary>
    public async Task<TModel> DeleteAsync(TId id, CancellationToken cancellationToken = default) =>
        Map(await RepositoryRows.DeleteAsync<TEntity>(_context, id, purge: false, cancellationToken));

    /// <summary>Removes the row for good: true where one was removed, false where none had the id.</summary>
    public async Task<bool> PurgeAsync(TId id, CancellationToken cancellationToken = default) =>
        await RepositoryRows.DeleteAsync<TEntity>(_context, id, purge: true, cancellationToken) != null;

    private TModel Map(TEntity entity) => entity == null ? default : _map(entity);
}

public class RepositoryAsync<TEntity, TModel, TDBContext> : RepositoryAsync<string, TEntity, TModel, TDBContext>, Net8.Interfaces.IRepositoryAsync<TEntity, TModel, TDBContext>
    where TEntity : class
    where TDBContext : DbContext
{
    public RepositoryAsync(TDBContext context, Func<TEntity, TModel> map) : base(context, map) { }
}
