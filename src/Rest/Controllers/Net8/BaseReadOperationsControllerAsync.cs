using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Net8.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Web.S3Storage.Interface;

namespace RalraTra.Web.Rest.Controllers.Net8;

/// <summary>
/// Read-only endpoints shared by entity controllers. EntityType is the stored record, ModelType is
/// what the API returns, and the repository is resolved from the unit of work by entity name.
/// </summary>
public abstract class BaseReadOperationsControllerAsync<EntityType, ModelType, DBContextType, IUnitOfWorkType>
    : BaseControllerAsync<DBContextType, IUnitOfWorkType>
    where EntityType : class
    where ModelType : class
    where DBContextType : DbContext
{
    /// <summary>
    /// Service class
    /// </summary>
    protected readonly IRepositoryAsync<EntityType, ModelType, DBContextType> _service;
    /// <summary>
    /// Entity and Service mapper
    /// </summary>
    protected readonly IProjectionMapper<string, EntityType, ModelType> _mapper;
    /// <summary>
    /// S3 Storage Management Service
    /// </summary>
    protected readonly IS3StorageService _s3StorageService;

    /// <summary>
    /// Base controller
    /// </summary>
    /// <param name="uow">Database context</param>
    /// <param name="mapper">Entity and service mapper</param>
    /// <param name="defaultPagingOptions">Default paging configration</param>
    /// <param name="appSettingOptions">App setting Configuration</param>
    /// <param name="env">Web environment</param>
    /// <param name="mediaSaveOptions">S3 Media save options</param>
    /// <param name="s3StorageService">S3 Storage Service for file uploads</param>
    public BaseReadOperationsControllerAsync(IUnitOfWorkType uow,
        IProjectionMapper<string, EntityType, ModelType> mapper,
        IOptions<PagingOptions> defaultPagingOptions = null,
        IOptions<AppSettings> appSettingOptions = null,
        IWebHostEnvironment env = null,
        MediaSaveOptions mediaSaveOptions = null,
        IS3StorageService s3StorageService = null)
        : base(uow, defaultPagingOptions, appSettingOptions, env)
    {
        _mapper = mapper;
        _s3StorageService = s3StorageService;

        // The repository is found by naming convention: the unit-of-work type must expose a
        // property named after the entity plus "Service". For example, an entity `Customer` needs
        // a `CustomerService` property. If there is no such property, _service stays null. If the
        // property's type is not this repository interface, the cast throws.
        _service = (IRepositoryAsync<EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType)
            .GetProperty(typeof(EntityType).Name + "Service")
            ?.GetValue(_uow);
        MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
    }

    /// <summary>
    /// Get a list of <see cref="ModelType"/> in relation with the <see cref="EntityType"/> in storage
    /// </summary>
    /// <param name="sortOptions">Sort options and fields: <see cref="SortOptions"/></param>
    /// <param name="include">Eager loading expression</param>
    /// <param name="where">Expression object containing the filters for the query</param>
    /// <param name="select">A transform function to apply the projection of the entity</param>
    /// <param name="trackable">Disables the change tracking of EntityFramework</param>
    /// <param name="getSoftDeleted">Include soft deleted entities in the result</param>
    /// <param name="cancellationToken">Determine the token to cancel the operation</param>
    /// <returns>A <see cref="Task<IActionResult>"/> of <see cref="IActionResult"/></returns>
    [HttpGet]
    public virtual async Task<IActionResult> Get([FromQuery] SortOptions<EntityType, ModelType> sortOptions = null,
        [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null,
        [FromServices] Expression<Func<EntityType, bool>> where = null,
        [FromServices] Func<EntityType, ModelType> select = null,
        [BindNever] bool trackable = false, [BindNever] bool getSoftDeleted = false,
        CancellationToken cancellationToken = default)
    {
        // Filters, includes and projection supplied through services are passed through unchanged.
        // Soft deleted handling here is left to the repository through getSoftDeleted.
        var result =
            await _service.GetAsync(include, where, select, sortOptions, trackable, getSoftDeleted, cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// Get a <see cref="ModelType"/> from the source.
    /// </summary>
    /// <param name="id">The primary key of <see cref="EntityType"/></param>
    /// <param name="include">Eager loading expression</param>
    /// <param name="where">Expression object containing the filters for the query</param>
    /// <param name="cancellationToken">Determine the token to cancel the operation</param>
    /// <returns>A <see cref="Task<IActionResult>"/> of <see cref="IActionResult"/></returns>
    [HttpGet("{id}")]
    public virtual async Task<IActionResult> Get(string id,
        [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null,
        [FromServices] Expression<Func<EntityType, bool>> where = null,
        CancellationToken cancellationToken = default)
    {
        #region Expression: where

        // An empty or missing id is rejected before any filter is built, so the branches below
        // always have a non-empty id.
        if (string.IsNullOrEmpty(id)) return BadRequest(id);

        // By default soft deleted entities are excluded from the endpoint
        // result when id is provided.
        // Soft deleted entity is able to load by passing a custom where
        // expression externally.
        if (!string.IsNullOrEmpty(id) && where == null)
        {
            // Add the soft deletable check and 
            // exclude the deleted entity from the query result.
            if (IsIEntity && IsSoftDeletable)
            {
                // Builds `x => (object)x != null && x.Id.ToString() == id && x.IsDeleted == false`
                // on the entity's own Id, whatever its key type. The id is read as a member of a
                // constant object rather than embedded as a literal, so Entity Framework sends it
                // as a query parameter and can reuse the query plan across ids.
                var x = Expression.Parameter(typeof(EntityType), "x");

                where = Expression.Lambda<Func<EntityType, bool>>(
                        Expression.AndAlso(
                            Expression.AndAlso(
                                Expression.NotEqual(
                                    Expression.Convert(x, typeof(object)),
                                    Expression.Constant(null, typeof(object))
                                ),
                                Expression.Equal(
                                    Expression.Call(
                                        Expression.Property(x, nameof(IEntity.Id)),
                                        nameof(ToString),
                                        Type.EmptyTypes
                                    ),
                                    Expression.Property(
                                        Expression.Constant(new { id }),
                                        nameof(id)
                                    )
                                )
                            ),
                            Expression.Equal(
                                Expression.Property(
                                    Expression.Convert(x, typeof(ISoftDeletable)),
                                    nameof(ISoftDeletable.IsDeleted)
                                ),
                                Expression.Constant(false)
                            )
                        ),
                        x
                    );
            }
            else if (IsIEntity)
            {
                // Same lookup as above without the deletion check, because this entity has no
                // IsDeleted flag.
                var x = Expression.Parameter(typeof(EntityType), "x");

                where = Expression.Lambda<Func<EntityType, bool>>(
                        Expression.AndAlso(
                            Expression.NotEqual(
                                Expression.Convert(x, typeof(object)),
                                Expression.Constant(null, typeof(object))
                            ),
                            Expression.Equal(
                                Expression.Call(
                                    Expression.Property(x, nameof(IEntity.Id)),
                                    nameof(ToString),
                                    Type.EmptyTypes
                                ),
                                Expression.Property(
                                    Expression.Constant(new { id }),
                                    nameof(id)
                                )
                            )
                        ),
                        x
                    );
            }
        }

        #endregion Expression: where

        // The predicate built above already carries the id match and, when applicable, the
        // deletion check. Tracking is off because the result is only read and returned.
        var model = await _service.GetFirstOrDefaultAsync(
            predicate: where,
            include: include,
            trackable: false,
            getSoftDeleted: false,
            cancellationToken: cancellationToken);

        // A missing record, or one hidden by the deletion filter, answers 404 with the requested
        // id.
        return model == null ? NotFound(id) : Ok(model);
    }

    /// <summary>
    /// Get a <see cref="PagedResult"/> of <see cref="ModelType"/> according to the query options <see cref="PagingOptions"/>, <see cref="SearchOptions"/> and <see cref="SortOptions"/>
    /// </summary>
    /// <param name="pagingOptions">The page index and the number of items to get desired. <see cref="PagingOptions"/></param>
    /// <param name="searchOptions">The filter by fields and the words that we want to search. <see cref="SearchOptions"/></param>
    /// <param name="sortOptions">The order by fields and order in which we want to list the items. <see cref="SortOptions"/></param>
    /// <param name="include">Eager loading expression</param>
    /// <param name="where">Expression object containing the filters for the query</param>
    /// <param name="select">A transform function to apply the projection of the entity</param>
    /// <param name="trackable">Disables the change tracking of EntityFramework</param>
    /// <param name="getSoftDeleted">Include soft deleted entities in the result</param>
    /// <param name="cancellationToken">Determine the token to cancel the operation</param>
    /// <returns>A <see cref="Task<IActionResult>"/> of <see cref="IActionResult"/></returns>
    [HttpGet("[action]")]
    public virtual async Task<IActionResult> Paged([FromQuery] PagingOptions pagingOptions,
        [FromQuery] SearchOptions<EntityType, ModelType> searchOptions,
        [FromQuery] SortOptions<EntityType, ModelType> sortOptions,
        [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null,
        [FromServices] Expression<Func<EntityType, bool>> where = null,
        [FromServices] Func<EntityType, ModelType> select = null,
        [BindNever] bool trackable = false,
        [BindNever] bool getSoftDeleted = false,
        CancellationToken cancellationToken = default)
    {
        // ??= fills only values the caller left out of the query string. When no default paging
        // options are configured, the value stays null. When a default exists but its own value is
        // null, GetValueOrDefault turns it into 0.
        pagingOptions.Offset ??= _defaultPagingOptions?.Offset.GetValueOrDefault();
        // Same rule as Offset. A configured default limit of null becomes 0 rather than staying
        // null.
        pagingOptions.Limit ??= _defaultPagingOptions?.Limit.GetValueOrDefault();

        // A caller-supplied where replaces this filter instead of being combined with it. A custom
        // filter must therefore exclude deleted rows itself if that is wanted.
        if (where == null && IsSoftDeletable)
        {
            // Builds `x => (object)x != null && x.IsDeleted == false` so paged listings hide soft
            // deleted records by default.
            var x = Expression.Parameter(typeof(EntityType), "x");

            where = Expression.Lambda<Func<EntityType, bool>>(
                    Expression.AndAlso(
                        Expression.NotEqual(
                            Expression.Convert(x, typeof(object)),
                            Expression.Constant(null, typeof(object))
                        ),
                        Expression.Equal(
                            Expression.Property(
                                Expression.Convert(x, typeof(ISoftDeletable)),
                                nameof(ISoftDeletable.IsDeleted)
                            ),
                            Expression.Constant(false)
                        )
                    ),
                    x
                );
        }

        // Search, sort and paging are all applied by the repository in a single call, so counts
        // and items come from the same filtered query.
        var result = await _service.PagedAsync(include, where, select, pagingOptions, searchOptions,
            sortOptions, trackable, getSoftDeleted, cancellationToken);

        return Ok(result);
    }

    /// <summary>
    /// Map the paged result
    /// </summary>
    /// <param name="model"></param>
    /// <returns></returns>
    protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
    {
        // A null input yields an empty paged result rather than null, so callers can always read
        // its properties.
        if (model == null) return new PagedResult<object>();

        // Null items become an empty list. The items are copied into a read-only list so the
        // returned page cannot be altered through the original collection.
        var items = (model.Items ?? Array.Empty<object>())
            .ToList()
            .AsReadOnly();

        // Paging metadata is copied as is. Only the item collection is rebuilt.
        return new PagedResult<object>
        {
            Items = items,
            Limit = model.Limit,
            Offset = model.Offset,
            ItemsCount = model.ItemsCount,
            TotalItemsCount = model.TotalItemsCount
        };
    }

    /// <summary>
    /// Check the entity is <see cref="IEntity"/>
    /// </summary>
    protected internal bool IsIEntity =>
        typeof(IEntity).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<Guid>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Check the instance is <see cref="IEntity"/>
    /// </summary>
    /// <param name="item"></param>
    /// <returns></returns>
    protected internal bool ImplementsEntity(EntityType item) =>
        item is IEntity ||
        item is IEntity<int> ||
        item is IEntity<long> ||
        item is IEntity<double> ||
        item is IEntity<char> ||
        item is IEntity<string>;

    /// <summary>
    /// Check the entity is <see cref="INamedEntity"/>
    /// </summary>
    protected bool IsNamedEntity =>
        typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Check the entity is <see cref="ISoftDeletable"/>
    /// </summary>
    protected bool IsSoftDeletable =>
        typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Check the entity is <see cref="IAuditable"/>
    /// </summary>
    protected bool IsAuditable =>
        typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Returns the same sequence without enumerating it.
    /// </summary>
    protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) => model;

    /// <summary>
    /// Forces enumeration, so any deferred query runs here.
    /// </summary>
    protected internal List<object> MapToList(IEnumerable<object> model) => model.ToList();

    /// <summary>
    /// Only this overload goes through the configured mapper. The object overloads return their
    /// input unchanged.
    /// </summary>
    protected internal ModelType MapToModel(EntityType model) => _mapper.ToModel(model);

    protected internal object MapToModel(object model) => model;
}
