using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Options;
using RalraTra.Common.Extensions;
using RalraTra.Common.Mapper;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Primitives.Types.Models;
using RalraTra.Web.S3Storage.Interface;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Linq.Expressions;

namespace RalraTra.Web.Rest.Controllers
{
    public abstract class BaseReadOperationsControllerAsync<IdType, EntityType, ModelType, DBContextType, IUnitOfWorkType> : BaseControllerAsync<DBContextType, IUnitOfWorkType>
    {
        protected readonly IRepositoryAsync<IdType, EntityType, ModelType, DBContextType> _service;
        protected readonly IProjectionMapper<IdType, EntityType, ModelType> _mapper;
        protected readonly IS3StorageService _s3StorageService;

        public BaseReadOperationsControllerAsync(
          IUnitOfWorkType uow,
          IProjectionMapper<IdType, EntityType, ModelType> mapper,
          IOptions<PagingOptions> defaultPagingOptions = null,
          IOptions<AppSettings> appSettingOptions = null,
          IWebHostEnvironment env = null,
          MediaSaveOptions mediaSaveOptions = null,
          IS3StorageService s3StorageService = null) : base(uow, defaultPagingOptions, appSettingOptions, env)
        {
            _mapper = mapper;
            _s3StorageService = s3StorageService;
            // The repository is looked up by naming convention: the unit of work must expose a
            // property named after the entity type plus "Service" (for an entity Order, a property
            // OrderService). If no such property exists, _service stays null and every endpoint
            // fails on first use rather than here.
            _service = (IRepositoryAsync<IdType, EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType).GetProperty(typeof(EntityType).Name + "Service")?.GetValue(_uow);
            MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
        }

        [HttpGet]
        public virtual async Task<IActionResult> Get(
            [FromQuery] SortOptions<EntityType, ModelType> sortOptions = null,
            [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null,
            [FromServices] Expression<Func<EntityType, bool>> where = null,
            [FromServices] Func<EntityType, ModelType> select = null,
            [BindNever] bool trackable = false,
            [BindNever] bool getSoftDeleted = false,
            CancellationToken cancellationToken = default)
        {
            // Await the List<TModel> item
            List<ModelType> items = await _service.GetAsync(include, where, select, sortOptions, trackable, getSoftDeleted, cancellationToken);

            // No need to await here, OkObjectResult already holds the actual object, not a task
            return Ok(items);
        }

        [HttpGet("{id}")]
        public virtual async Task<IActionResult> Get(IdType id, [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null, [FromServices] Expression<Func<EntityType, bool>> where = null, CancellationToken cancellationToken = default)
        {
            // Rejects both a missing id and the type's default, so an id of 0 for numeric keys or
            // the default value of any other key type never reaches the repository.
            if (id is null || id.Equals(default(IdType)))
            {
                return BadRequest(id);
            }

            // Await the EntityType item
            // A where filter given must hold too, so it is joined to the id match.
            ModelType item = where == null
                ? await _service.GetByIdAsync(id, include, false, false, cancellationToken)
                : (await _service.GetAsync(include, Expression.Lambda<Func<EntityType, bool>>(Expression.AndAlso(where.Body,
                    Expression.Equal(Expression.Property(where.Parameters[0], nameof(IEntity.Id)), Expression.Constant(id, typeof(IdType)))), where.Parameters),
                    cancellationToken: cancellationToken)).FirstOrDefault();

            if (item is null)
            {
                return NotFound(id);
            }

            return Ok(item);
        }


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
            // Set paging default values
            pagingOptions.Offset ??= _defaultPagingOptions?.Offset.GetValueOrDefault();
            // Only values the client left out are filled; an explicit zero offset or limit from
            // the query string is kept. Without configured defaults both stay null and the
            // repository decides.
            pagingOptions.Limit ??= _defaultPagingOptions?.Limit.GetValueOrDefault();

            // Await the PagedResult<TModel> item
            PagedResult<ModelType> items =
                await _service.PagedAsync(include: include,
                                         where: where,
                                         select: select,
                                         pagingOptions: pagingOptions,
                                         searchOptions: searchOptions,
                                         sortOptions: sortOptions,
                                         trackable: trackable,
                                         getSoftDeleted: getSoftDeleted,
                                         cancellationToken: cancellationToken);

            // No need to await here
            return Ok(items);
        }

        protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
        {
            // A null page becomes an empty result instead of a null body, so callers always
            // receive an object.
            if (model == null) return new PagedResult<object> { };
            // Null items are treated as an empty list, so the copy below never fails and the
            // response holds an empty array.
            var items = model.Items ?? Array.Empty<object>();
            // Items are copied into a new collection; the counts and paging values are carried
            // over as they are.
            var result = new PagedResult<object>
            {
                Items = [.. items],
                Limit = model.Limit,
                Offset = model.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount
            };

            return result;
        }


        /// <summary>
        /// True when the entity type implements the non-generic entity interface or its generic
        /// form with one of the listed key types; any other key type gives false.
        /// </summary>
        protected internal bool IsIEntity
        {
            get => typeof(IEntity).IsAssignableFrom(typeof(EntityType)) ||
                typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) ||
                typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) ||
                typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) ||
                typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) ||
                typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));
        }

        /// <summary>
        /// Checks the runtime instance against the same set of entity interfaces as IsIEntity, so a
        /// derived instance can match even when its declared type does not.
        /// </summary>
        protected internal bool ImplementsEntity(EntityType item) => item is IEntity ||
            item is IEntity<int> ||
            item is IEntity<long> ||
            item is IEntity<double> ||
            item is IEntity<char> ||
            item is IEntity<string>;

        protected bool IsNamedEntity => typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));

        protected bool IsSoftDeletable => typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

        protected bool IsAuditable => typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

        protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model)
        {
            return model;
        }

        protected internal List<object> MapToList(IEnumerable<object> model)
        {
            return model.ToList();
        }

        /// <summary>
        /// Relies on the projection mapper; a null entity is passed through to it unchecked.
        /// </summary>
        protected internal ModelType MapToModel(EntityType model)
        {
            return _mapper.ToModel(model!);
        }

        protected internal object MapToModel(object model)
        {
            return model;
        }
    }
}
namespace RalraTra.Web.Rest.Controllers.Net6
{
    using RalraTra.EntityFramework.Repository.Net6.Interfaces;

    /// <summary>
    /// This class is the Base Controller to enable CRUD operations on data access layer.
    /// </summary>
    /// <typeparam name="TEntity">This is the entity class type.</typeparam>
    /// <typeparam name="TModel">This is the model class type.</typeparam>
    /// <typeparam name="TDBContext">This is the dbcontext class type.</typeparam>
    /// <typeparam name="TIUnitOfWork">This is the unit of work class type.</typeparam>
    public class BaseControllerAsync<TEntity, TModel, TDBContext, TIUnitOfWork> : ControllerBase
    {
        private readonly TIUnitOfWork _uow;
        private readonly IRepositoryAsync<TEntity, TDBContext> _service;
        private readonly IProjectionMapper<string, TEntity, TModel> _mapper;
        private readonly IWebHostEnvironment _env;
        private readonly PagingOptions _defaultPagingOptions;
        private readonly AppSettings _appSettings;

        /// <summary>
        /// This holds ContentRootPath or WebRootPath depends on the type of project.
        /// </summary>
        protected internal string ContentOrWebRootPath { get; private set; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="uow">UnitOfWork class.</param>
        /// <param name="mapper">A service used to map entity type named TEntity to generic type named TModel</param>
        /// <param name="defaultPagingOptions">Default paging configuration or option.</param>
        /// <param name="appSettingOptions">The app settings configuration or options.</param>
        /// <param name="env">Hosting Environment.</param>
        public BaseControllerAsync(TIUnitOfWork uow, IProjectionMapper<string, TEntity, TModel> mapper, IOptions<PagingOptions> defaultPagingOptions = null,
           IOptions<AppSettings> appSettingOptions = null, IWebHostEnvironment env = null)
        {
            _uow = uow;
            _mapper = mapper;

            //if env is not null set the value
            if (env != null) _env = env;
            // Same naming rule as the other base controller: the unit of work needs a property
            // named entity type name plus "Service", otherwise _service is null and the first
            // request fails.
            _service = (IRepositoryAsync<TEntity, TDBContext>)typeof(TIUnitOfWork).GetProperty(typeof(TEntity).Name + "Service")?.GetValue(_uow);

            //if appSettingOptions is not null set the value
            if (appSettingOptions != null) _appSettings = appSettingOptions.Value;

            //if defaultPagingOptions is not null set the value
            if (defaultPagingOptions != null) _defaultPagingOptions = defaultPagingOptions.Value;

            //if _appSettings is not null and _env is not null sets or assign the value
            if (_appSettings is not null && _env is not null) ContentOrWebRootPath = _appSettings.VirtualDirectory?.IsEnabled ?? false ? System.IO.Path.Combine(_env.ContentRootPath, @"..\" + _appSettings.VirtualDirectory?.Name) : _env.WebRootPath;
        }

        /// <summary>
        /// Constructor for implementers with custom repository
        /// </summary>
        /// <param name="service">Custom repository</param>
        /// <param name="mapper">A service used to map entity type named TEntity to generic type named TModel</param>
        /// <param name="defaultPagingOptions">Default paging configuration or option.</param>
        public BaseControllerAsync(IRepositoryAsync<TEntity, TDBContext> service, IProjectionMapper<string, TEntity, TModel> mapper, IOptions<PagingOptions> defaultPagingOptions = null)
        {
            _service = service;
            _mapper = mapper;

            //if defaultPagingOptions is not null set the value
            if (defaultPagingOptions != null) _defaultPagingOptions = defaultPagingOptions.Value;
        }

        /// <summary>
        /// Gets the entire list of entries of TEntity from the Data Access Layer (DAL).
        /// </summary>
        /// <returns>IActionResult with status code</returns>
        [HttpGet]
        public virtual async Task<IActionResult> Get()
        {
            // Await the List<TModel> result
            var result = await _service.GetAsync(null, null, null, null, OrderDirection.Descending, trackable: false, getSoftDeleted: false);

            // No need to await the IActionResult; return the result wrapped in OkObjectResult directly
            return Ok(result);
        }

        /// <summary>
        /// Gets a list of entries based on the arguments given to PagedResult of TEntity from Data Access Layer (DAL).
        /// </summary>
        /// <param name="pagingOptions">The Paging configuration or options.</param>
        /// <returns>IActionResult with PagedResult of TEntity</returns>
        [HttpGet("[action]")]      
        public virtual async Task<IActionResult> Paged([FromQuery] PagingOptions pagingOptions)
        {
            // Set paging default values
            pagingOptions.Offset ??= _defaultPagingOptions?.Offset;
            // Defaults apply only to values missing from the query; explicit values, including
            // zero, pass through unchanged.
            pagingOptions.Limit ??= _defaultPagingOptions?.Limit;

            // Await the PagedResult<TModel> result
            var result = await _service.PagedAsync<object>(where: null, pagingOptions: pagingOptions);

            var model = MapToPagedResult(result);

            return Ok(model);

        }

        /// <summary>
        /// Gets an entity based on the id given.
        /// </summary>
        /// <param name="id">The unique id of the enitty.</param>
        /// <returns>IActionResult with TEntity mapped to TModel type or NotFound Response</returns>
        [HttpGet("{id}")]
        public virtual async Task<IActionResult> Get(string id)
        {
            // An empty or missing id is answered as not found rather than as a bad request,
            // matching the response for an id that does not exist.
            if (string.IsNullOrEmpty(id))
            {
                return NotFound(id);
            }

          var item = await _service.GetByIdAsync(id);

            if (item is null)
            {
                return NotFound(id);
            }
            //Passed
            return Ok(MapToModel(item));
        }

        /// <summary>
        /// Saves the given enitity sent from the client-side to the unit of work
        /// and once ready to save it will invoke the save changes method of the unit of work class.
        /// </summary>
        /// <param name="model">The entity model to save.</param>
        /// <returns>IActionResult with Created HttpStatusCode</returns>
        [HttpPost]
        public virtual async Task<IActionResult> Post(TModel model)
        {
            //Mapped Entity
            var itemReceived = _mapper.ToEntity(model);

            //Passed
            if (itemReceived is null)
            {
                return NotFound(model);
            }

            //if the model type implements IAuditable set the properties.
            if (model is IAuditable)
            {
                // The audit check is made on the incoming model, but the value is written to the
                // mapped entity and only if the entity type declares a CreatedBy property;
                // requests without an authenticated user are stamped as "System".
                this.SetPropertyValueIfExists<TEntity>(itemReceived, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
            }

            //save
            await _service.CreateAsync(itemReceived);

            // The response body is the mapped entity as saved, not the model that was posted.
            return StatusCode(StatusCodes.Status201Created, itemReceived);
        }

        /// <summary>
        /// Updates the given enitity sent from the client-side to the unit of work
        /// and once ready to save it will invoke the save changes method of the unit of work class.
        /// </summary>
        /// <param name="model">The enitty model to update with.</param>
        /// <returns>IActionResult with HttpStatusCode</returns>
        [HttpPut]
        public virtual async Task<IActionResult> Put(TModel model)
        {
            //got Resource ID
            if (model is null)
            {
                return NotFound(model);
            }

            //Mapped Entity
            var itemReceived = _mapper.ToEntity(model);

            //Passed
            if (itemReceived is null)
            {
                return NotFound(model);
            }

            //if the model type implements IAuditable set the properties.
            if (model is IAuditable)
            {
                // Same rule as on create: the model decides whether to stamp, the entity must have
                // an UpdatedBy property, and anonymous requests are recorded as "System".
                this.SetPropertyValueIfExists<TEntity>(itemReceived, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
            }

            //update
            await _service.UpdateAsync(itemReceived);

            // As with create, the updated entity is returned, not the incoming model.
            return StatusCode(StatusCodes.Status200OK, itemReceived);
        }

        /// <summary>
        /// Deletes the given enitity sent from the client-side to the unit of work
        /// and once ready to save it will invoke the save changes method of the unit of work class.
        /// </summary>
        /// <param name="id">The enitty id to delete with.</param>
        /// <returns>IActionResult with HttpStatusCode</returns>
        [HttpDelete("{id}")]
        public virtual async Task<IActionResult> Delete(string id)
        {
            //got Resource ID
            if (id is null)
            {
                return NotFound(id);
            }

            //soft delete
            await _service.SoftDeleteAsync(id);

            return StatusCode(StatusCodes.Status200OK, id);
        }

        protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
        {
            // A null page is returned as an empty result so the response body is never null.
            if (model == null)
                return new PagedResult<object> { };

            // Null items become an empty array, so the copied result always has a list.
            var items = model.Items ?? Array.Empty<object>();
            var result = new PagedResult<object>
            {
                Items = [.. items],
                Limit = model.Limit,
                Offset = model.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount
            };

            return result;
        }

        protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model)
        {
            return model;
        }

        protected internal List<object> MapToList(IEnumerable<object> model)
        {
            return model.ToList();
        }

        /// <summary>
        /// The entity is handed to the mapper as is; a null entity is not checked here.
        /// </summary>
        protected internal TModel MapToModel(TEntity model)
        {
            return _mapper.ToModel(model!);
        }

        protected internal object MapToModel(object model)
        {
            return model;
        }

        protected internal void SetPropertyValueIfExists<T>(T m, string propertyName, object value)
        {
            // The lookup uses the static type argument T, not the runtime type, so a property
            // declared only on a derived entity class is not found and is silently skipped.
            if (typeof(T).GetProperty(propertyName) is not null)
            {
                // Setting fails if the property exists but has no public setter or the value does
                // not match its type.
                typeof(T).GetProperty(propertyName)?.SetValue(m, value);
            }
        }
    }
}
