using System.Reflection;
using AutoMapper;
using RalraTra.EntityFramework.Interfaces.V2;
using RalraTra.EntityFramework.Repository.V2.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Paging;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Primitives.Types.Models;
using Microsoft.Extensions.Options;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;
namespace RalraTra.Web.Rest.V2;

/// <summary>
/// Provides a base implementation for ASP.NET controllers that handle CRUD operations for a specific entity type.
/// </summary>
/// <typeparam name="TEntity">The type of entity managed by this controller.</typeparam>
/// <typeparam name="TModel">The type of model exchanged with the clients of this controller.</typeparam>
/// <typeparam name="TDBContext">The type of database context used by the repository service.</typeparam>
/// <typeparam name="TIUnitOfWork">The type of unit of work that supplies the repository service.</typeparam>
/// <remarks>
/// <para>
/// This controller is a foundation for RESTful APIs.
/// It provides a standard set of methods for all common operations, as well as helper methods for result mapping
/// and pagination. To use this class, inherit from it and provide the required constructor dependencies,
/// typically a unit of work instance.
/// </para>
/// <para>
/// The repository service for the entity type is read from the unit of work property named after the entity type
/// followed by "Service". This is generally resolved via dependency injection.
/// </para>
/// <para>
/// Use <see cref="BaseControllerAsync{TEntity, TModel, TDBContext, TIUnitOfWork}"/> as a base for controllers that require RESTful endpoints with consistent
/// behavior, error handling, and mapping between entities and DTOs. Consider overriding methods to customize
/// authorization, validation, or other domain logic.
/// </para>
/// <para>
/// Available endpoints:
/// <list type="bullet">
///   <item><description><c>Get</c>: Retrieves all entities, or a single entity by its id.</description></item>
///   <item><description><c>Paged</c>: Retrieves a page of entities.</description></item>
///   <item><description><c>Post</c>: Creates a new entity.</description></item>
///   <item><description><c>Put</c>: Updates an existing entity.</description></item>
///   <item><description><c>Delete</c>: Soft-deletes an entity.</description></item>
/// </list>
/// </para>
/// </remarks>
public class BaseControllerAsync<TEntity, TModel, TDBContext, TIUnitOfWork> : ControllerBase
where TEntity : class
where TModel : class
where TDBContext : DbContext
where TIUnitOfWork : class, IUnitOfWork<TDBContext>
{
    private readonly TIUnitOfWork _uow;
    private readonly IRepositoryAsync<TEntity, TDBContext> _service;

    private readonly IMapper _mapper;

    private readonly IWebHostEnvironment _env;
    private readonly PagingOptions _defaultPagingOptions;
    private readonly AppSettings _appSettings;

    /// <summary>
    /// Null when app settings or the environment are missing, and always null with the
    /// repository-only constructor.
    /// </summary>
    protected internal string? ContentOrWebRootPath { get; private set; }


    public BaseControllerAsync(
        TIUnitOfWork uow
        , IMapper mapper
        , IOptions<PagingOptions>? defaultPagingOptions = null
        , IOptions<AppSettings>? appSettingOptions = null
        , IWebHostEnvironment? env = null
        )
    {
        _uow = uow;
        _mapper = mapper;

        if (env != null) { 
            _env = env;
        }

        // Same convention: entity "Order" reads the "OrderService" property. A missing property
        // leaves _service null, and a property of the wrong type throws InvalidCastException here.
        _service = (IRepositoryAsync<TEntity, TDBContext>)typeof(TIUnitOfWork).GetProperty(typeof(TEntity).Name + "Service")?.GetValue(_uow);

        if (appSettingOptions != null)
        {
            _appSettings = appSettingOptions.Value;
        }

        if (defaultPagingOptions != null)
        {
            _defaultPagingOptions = defaultPagingOptions.Value;
        }

        // Both are needed; with either missing, ContentOrWebRootPath stays null.
        if (_appSettings != null && _env != null)
        {
            if (_appSettings.VirtualDirectory?.IsEnabled == true)
            {
                // A sibling of the content root: ContentRootPath "/srv/app" and Name "media" give
                // "/srv/app/../media", unnormalized.
                ContentOrWebRootPath = Path.Combine(_env.ContentRootPath, $"..{Path.DirectorySeparatorChar}{_appSettings.VirtualDirectory?.Name}");
            }
            else
            {
                ContentOrWebRootPath = _env?.WebRootPath;
            }
        }
    }

    /// <summary>
    /// Without a unit of work or environment, _uow and ContentOrWebRootPath stay null.
    /// </summary>
    public BaseControllerAsync(
       IRepositoryAsync<TEntity, TDBContext> service
       , IMapper mapper
       , IOptions<PagingOptions>? defaultPagingOptions = null
    )
    {
        _service = service;
        _mapper = mapper;

        if (defaultPagingOptions != null)
        {
            _defaultPagingOptions = defaultPagingOptions.Value;
        }
    }

    /// <summary>
    /// Gets all items.
    /// <para>This action retrieves a list of all items.</para>
    /// </summary>
    /// <returns>An HTTP response with the result of this operation.</returns>
    [HttpGet]
    public virtual async Task<IActionResult> Get()
    {
        var data = await _service.GetAsync();
        
        // Cast throws InvalidCastException during mapping if any item is not a TEntity.
        return Ok(MapToList(data.Cast<TEntity>()));
    }

    [HttpGet("[action]")]
    public virtual async Task<IActionResult> Paged([FromQuery] PagingOptions pagingOptions)
    {
        // Fills only the values the query leaves out. With no defaults configured, they stay null.
        pagingOptions.Offset = pagingOptions.Offset.HasValue ? pagingOptions.Offset : _defaultPagingOptions?.Offset;
        pagingOptions.Limit = pagingOptions.Limit != null ? pagingOptions.Limit : _defaultPagingOptions?.Limit;

        PagedResult<object> items = await _service.PagedAsync(null, null, null, pagingOptions);
        PagedResult<object> data = MapToPagedResult(items);

        return Ok(data);
    }

    [HttpGet("{id}")]
    public virtual async Task<IActionResult> Get(string id)
    {
        if (string.IsNullOrEmpty(id))
            return NotFound(id);

        var record = await _service.GetByIdAsync(id);

        if (record == null)
            return NotFound(id);

        var data = MapToModel(record);

        return Ok(data);
    }

    [HttpPost]
    public virtual async Task<IActionResult> Post(TModel? model)
    {
        // The model is not checked for null, so a null mapping result is answered with 404.
        var record = _mapper.Map<TEntity>(model);

        if (record == null)
            return NotFound(model);

        // Checks the model, not the entity, yet the property is looked up on TEntity.
        if (model is IAuditable)
        {
            SetPropertyValueIfExists(record, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
        }

        await _service.CreateAsync(record);

        return StatusCode(StatusCodes.Status201Created, record);
    }

    [HttpPut]
    public virtual async Task<IActionResult> Put(TModel model)
    {
        if (model == null)
            return NotFound(model);

        var record = _mapper.Map<TEntity>(model);

        if (record == null)
            return NotFound(model);

        if (model is IAuditable)
        {
            SetPropertyValueIfExists(record, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
        }

        await _service.UpdateAsync(record);

        return StatusCode(StatusCodes.Status200OK, record);
    }

    [HttpDelete("{id}")]
    public virtual async Task<IActionResult> Delete(string id)
    {
        // Only null is rejected. The response echoes the id, not the deleted record.
        if (id == null)
            return NotFound(id);

        await _service.SoftDeleteAsync(id);

        return StatusCode(StatusCodes.Status200OK, id);
    }

    protected internal PagedResult<TModel> MapToPagedResult(PagedResult<TEntity> model)
    {
        PagedResult<TModel> pagedResults = new PagedResult<TModel>();

        // An empty page loses Limit and Offset, and the items are mapped lazily on enumeration.
        if (model != null && model?.ItemsCount > 0)
        {
            var data = model?.Items?.Select(x => _mapper.Map<TModel>(x));

            pagedResults = new PagedResult<TModel>()
            {
                Items = data,
                Limit = model?.Limit,
                Offset = model?.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount
            };
        }

        return pagedResults;
    }

    protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
    {
        if (model == null)
            return new PagedResult<object>();

        // TEntity items map to TModel; any other item maps to object.
        var itemsToTransform = model.Items?.Select(x => x is TEntity entity ? MapToModel(entity) : _mapper.Map<object>(x)) ?? Enumerable.Empty<object>();

        var pagedResult = new PagedResult<object>()
        {
            Items = [.. itemsToTransform],
            Limit = model.Limit,
            Offset = model.Offset,
            ItemsCount = model.ItemsCount,
            TotalItemsCount = model.TotalItemsCount
        };

        return pagedResult;
    }

    protected internal IEnumerable<TModel> MapToIEnumerable(IEnumerable<TEntity> model) =>
        _mapper?.Map<IEnumerable<TModel>>(model);

    protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) => _mapper?.Map<IEnumerable<object>>(model);

    protected internal List<TModel> MapToList(IEnumerable<TEntity> model) => _mapper?.Map<List<TModel>>(model);

    protected internal List<object> MapToList(IEnumerable<object> model) => _mapper?.Map<List<object>>(model);
    protected internal TModel MapToModel(TEntity model) => _mapper.Map<TModel>(model);

    protected internal object MapToModel(object model) => _mapper?.Map<object>(model);

    /// <summary>
    /// Looks up the property on the static type T, not the runtime type. A missing property is
    /// ignored. A property without a setter, or a value of the wrong type, makes SetValue throw
    /// ArgumentException.
    /// </summary>
    protected internal void SetPropertyValueIfExists<T>(T m, string propertyName, object value)
    {
        if (typeof(T).GetProperty(propertyName) != null)
        {
            typeof(T).GetProperty(propertyName)?.SetValue(m, value);
        }
    }
}
