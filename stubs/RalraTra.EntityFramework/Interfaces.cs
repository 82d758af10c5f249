// Stand-in for the maker's package RalraTra.EntityFramework, which no registry serves: the unit of
// work markers and the repository contracts that the base controllers read from a unit of work.
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
using RalraTra.Common.Paging;

namespace RalraTra.EntityFramework.Repository.Interfaces
{
    public interface IUnitOfWork<TDBContext> { }

    public interface IUnitOfWorkSetup<TDBContext> { }

    /// <summary>Repository that takes entities and answers models, keyed by a string id.</summary>
    public interface IRepositoryAsync<TEntity, TModel, TDBContext>
    {
        Task<List<TModel>> GetAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Func<TEntity, TModel> select = null, SortOptions<TEntity, TModel> sortOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TModel> GetByIdAsync(string id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TModel> GetSingleOrDefaultAsync(Expression<Func<TEntity, bool>> where = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TModel> GetFirstOrDefaultAsync(Expression<Func<TEntity, bool>> predicate = null, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<PagedResult<TModel>> PagedAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Func<TEntity, TModel> select = null, PagingOptions pagingOptions = null, SearchOptions<TEntity, TModel> searchOptions = null, SortOptions<TEntity, TModel> sortOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TModel> CreateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TModel> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TModel> DeleteAsync(string id, CancellationToken cancellationToken = default);
        Task<bool> PurgeAsync(string id, CancellationToken cancellationToken = default);
    }

    /// <summary>Repository that takes entities and answers models, keyed by an id of type TId.</summary>
    public interface IRepositoryAsync<TId, TEntity, TModel, TDBContext>
    {
        Task<List<TModel>> GetAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Func<TEntity, TModel> select = null, SortOptions<TEntity, TModel> sortOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TModel> GetByIdAsync(TId id, Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<PagedResult<TModel>> PagedAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Func<TEntity, TModel> select = null, PagingOptions pagingOptions = null, SearchOptions<TEntity, TModel> searchOptions = null, SortOptions<TEntity, TModel> sortOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TModel> CreateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TModel> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TModel> DeleteAsync(TId id, CancellationToken cancellationToken = default);
        Task<bool> PurgeAsync(TId id, CancellationToken cancellationToken = default);
    }
}

namespace RalraTra.EntityFramework.Repository.Net8.Interfaces
{
    public interface IRepositoryAsync<TEntity, TModel, TDBContext> : Repository.Interfaces.IRepositoryAsync<TEntity, TModel, TDBContext> { }
}

namespace RalraTra.EntityFramework.Repository.Net6.Interfaces
{
    /// <summary>Repository that takes and answers entities, keyed by a string id.</summary>
    public interface IRepositoryAsync<TEntity, TDBContext>
    {
        Task<List<object>> GetAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Expression<Func<TEntity, object>> select = null, string orderBy = null, OrderDirection orderDirection = OrderDirection.Ascending, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<PagedResult<object>> PagedAsync(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Expression<Func<TEntity, object>> select = null, PagingOptions pagingOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<PagedResult<TResult>> PagedAsync<TResult>(Func<IQueryable<TEntity>, IIncludableQueryable<TEntity, object>> include = null, Expression<Func<TEntity, bool>> where = null, Expression<Func<TEntity, TResult>> select = null, PagingOptions pagingOptions = null, bool trackable = false, bool getSoftDeleted = false, CancellationToken cancellationToken = default);
        Task<TEntity> GetByIdAsync(string id, CancellationToken cancellationToken = default);
        Task<TEntity> CreateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TEntity> UpdateAsync(TEntity entity, CancellationToken cancellationToken = default);
        Task<TEntity> SoftDeleteAsync(string id, CancellationToken cancellationToken = default);
    }
}

namespace RalraTra.EntityFramework.Repository.V2.Interfaces
{
    public interface IRepositoryAsync<TEntity, TDBContext> : Net6.Interfaces.IRepositoryAsync<TEntity, TDBContext> { }
}

namespace RalraTra.EntityFramework.Interfaces.V2
{
    public interface IUnitOfWork<TDBContext> { }
}
