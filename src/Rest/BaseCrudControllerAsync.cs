/*
 * Serves a generic REST API over one entity type by sending each request to a repository taken
 * from the unit of work. The constructor finds that repository by reflection, and every action
 * then goes through `_service`. Reads build a default filter from the entity's interfaces
 * (`IEntity`, `ISoftDeletable`) when no filter is injected. Writes map the incoming model to an
 * entity with AutoMapper, stamp audit fields, and save any uploaded files, storing their paths on
 * the entity before create or update. The helpers at the end wrap the shared `IMapper` for
 * subclasses.
 */
using System.Linq.Expressions;
using AutoMapper;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Options;
using RalraTra.Common.Extensions;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Interfaces;
using RalraTra.Primitives.Types.Interfaces;

namespace RalraTra.Web.Rest;

public abstract class BaseCrudControllerAsync<EntityType, ModelType, DBContextType, IUnitOfWorkType> : BaseControllerAsync<DBContextType, IUnitOfWorkType>
{
    /// <summary>
    /// Stays null when the unit of work has no matching property, and every action calls through it
    /// without a null check.
    /// </summary>
    protected readonly IRepositoryAsync<EntityType, ModelType, DBContextType> _service;

    public BaseCrudControllerAsync(
        IUnitOfWorkType uow,
        IMapper mapper,
        IOptions<PagingOptions> defaultPagingOptions = null,
        IOptions<Common.AppConfigurations.AppSettings> appSettingOptions = null,
        IWebHostEnvironment env = null,
        MediaSaveOptions mediaSaveOptions = null) : base(uow, mapper, defaultPagingOptions, appSettingOptions, env)
    {
        // The property name is the short type name plus "Service": for an `EntityType` named
        // `Product` it reads `ProductService` from `_uow`. A property of another type makes the
        // cast throw `InvalidCastException`.
        _service = (IRepositoryAsync<EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType).GetProperty(typeof(EntityType).Name + "Service")?.GetValue(_uow);

        // A default instance keeps the upload branches from seeing null; its `PropertyName` and
        // `FolderPath` are still checked before files are saved.
        MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
    }

    #region Methods

    #region GET

    /// <summary>
    /// `include`, `where` and `select` come from dependency injection, not the query string.
    /// `trackable` and `getSoftDeleted` are `BindNever`, so they stay false unless an override
    /// passes other values.
    /// </summary>
    [HttpGet]
    public virtual async Task<IActionResult> Get([FromQuery] SortOptions<EntityType, ModelType> sortOptions = null, [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null, [FromServices] Expression<Func<EntityType, bool>> where = null, [FromServices] Func<EntityType, ModelType> select = null, [BindNever] bool trackable = false, [BindNever] bool getSoftDeleted = false)
    {
        var model = await _service.GetAsync(include, where, select, sortOptions, trackable, getSoftDeleted);

        return base.Ok(model);
    }

    [HttpGet("{id}")]
    public virtual async Task<IActionResult> Get(string id, [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null, [FromServices] Expression<Func<EntityType, bool>> where = null)
    {
        if (string.IsNullOrEmpty(id))
            return this.BadRequest(id);

        // An injected `where` replaces the id filter entirely, so the id is then not applied. If
        // `EntityType` is not an entity type, `where` stays null and no id filter reaches the
        // repository.
        if (!string.IsNullOrEmpty(id) && where == null)
        {
            if (IsIEntity && IsSoftDeletable)
            {
                where = x => x != null && ((IEntity)x).Id == id && ((ISoftDeletable)x).IsDeleted == false;
            }
            else if (IsIEntity)
            {
                where = x => x != null && ((IEntity)x).Id == id;
            }
        }

        var model = await _service.GetSingleOrDefaultAsync(where, include, false);

        // The id is sent as the 404 body so the client sees which key missed.
        if (model == null) return this.NotFound(id);
        return this.Ok(model);
    }

    [HttpGet("[action]")]
    public virtual async Task<IActionResult> Paged([FromQuery] PagingOptions pagingOptions, [FromQuery] SearchOptions<EntityType, ModelType> searchOptions, [FromQuery] SortOptions<EntityType, ModelType> sortOptions, [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null, [FromServices] Expression<Func<EntityType, bool>> where = null, [FromServices] Func<EntityType, ModelType> select = null, [BindNever] bool trackable = false, [BindNever] bool getSoftDeleted = false)
    {
        // Defaults fill only the values the query left null. With `?limit=20` and a default
        // `Offset` of 0, the page is offset 0, limit 20. If no defaults are configured, `?.`
        // yields null and both stay null.
        pagingOptions.Offset ??= _defaultPagingOptions?.Offset.GetValueOrDefault();
        pagingOptions.Limit ??= _defaultPagingOptions?.Limit.GetValueOrDefault();

        // The soft-delete filter is added only when nothing was injected, so an injected `where`
        // must exclude deleted rows itself.
        if (where == null && IsSoftDeletable)
        {
            where = x => x != null && ((ISoftDeletable)x).IsDeleted == false;
        }

        var model = await _service.PagedAsync(include, where, select, pagingOptions, searchOptions, sortOptions, trackable, getSoftDeleted);
        return base.Ok(model);
    }

    #endregion GET

    #region POST

    [HttpPost]
    public virtual async Task<IActionResult> Post(ModelType model)
    {
        if (model == null) return this.BadRequest(model);

        var entity = _mapper.Map<EntityType>(model);

        if (entity is null) return this.BadRequest(model);

        // `CreatedBy` is written by name. It takes the literal "Missing Account ID" when the
        // request has no identity or user id.
        if (IsAuditable)
        {
            this.SetPropertyValueIfExists(entity, nameof(IAuditable.CreatedBy), HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
        }

        if (this.HasValidFileUpload && this.MediaSaveOptions != null)
        {
            var files = this.HttpContext?.Request?.Form?.Files;
            // A missing root path throws rather than returning 400, so the request fails with an
            // unhandled exception.
            var webRootPath = ContentOrWebRootPath ?? throw new ArgumentNullException(nameof(ContentOrWebRootPath), "Content/Web Root Path cannot be null.");

            var folderPath = string.Empty;
            var propertyName = string.Empty;

            if (this.MediaSaveOptions != null)
            {
                propertyName = MediaSaveOptions.PropertyName ?? throw new ArgumentNullException(nameof(MediaSaveOptions.PropertyName), "Property Name cannot be null.");
                folderPath = MediaSaveOptions.FolderPath ?? throw new ArgumentNullException(nameof(MediaSaveOptions.FolderPath), "Folder Path cannot be null.");
            }

            var virtualDirectoryName = string.Empty;
            if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
            {
                virtualDirectoryName = _appSettings?.VirtualDirectory?.Name ?? throw new ArgumentException("Virtual Directory Name cannot be null.", nameof(_appSettings.VirtualDirectory.Name));
            }

            // `HasImageCollection` chooses whether every uploaded file is saved and a collection
            // of paths is stored, or one file and a single path.
            if (MediaSaveOptions.HasImageCollection)
                this.SetPropertyValueIfExists(entity, propertyName, files.SaveFilesGetServerPaths(folderPath, webRootPath));
            else
                this.SetPropertyValueIfExists(entity, propertyName, files.SaveFileGetServerPath(folderPath, webRootPath));
        }

        // The input model is replaced by what `CreateAsync` returns. The 201 carries that model
        // but no Location header.
        model = await _service.CreateAsync(entity);
        return this.StatusCode(StatusCodes.Status201Created, model);
    }

    #endregion POST

    #region PUT

    /// <summary>
    /// No id is routed; the record to update is identified by the id mapped onto the entity from
    /// the body.
    /// </summary>
    [HttpPut]
    public virtual async Task<IActionResult> Put(ModelType model)
    {
        if (model == null) return this.BadRequest(model);

        var entity = _mapper.Map<EntityType>(model);

        if (entity is null) return this.BadRequest(model);

        if (IsAuditable)
        {
            // Only `UpdatedBy` is stamped; `CreatedBy` keeps whatever the mapped model carried.
            this.SetPropertyValueIfExists(entity, nameof(IAuditable.UpdatedBy), HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
        }

        if (this.HasValidFileUpload && this.MediaSaveOptions != null)
        {
            var files = this.HttpContext?.Request?.Form?.Files;
            var webRootPath = ContentOrWebRootPath ?? throw new ArgumentNullException(nameof(ContentOrWebRootPath), "Content/Web Root Path cannot be null.");

            var folderPath = string.Empty;
            var propertyName = string.Empty;

            if (this.MediaSaveOptions != null)
            {
                propertyName = MediaSaveOptions.PropertyName ?? throw new ArgumentNullException(nameof(MediaSaveOptions.PropertyName), "Property Name cannot be null.");
                folderPath = MediaSaveOptions.FolderPath ?? throw new ArgumentNullException(nameof(MediaSaveOptions.FolderPath), "Folder Path cannot be null.");
            }
            var virtualDirectoryName = string.Empty;
            // `virtualDirectoryName` stays empty unless the virtual directory is enabled; it is
            // used below to rebuild the old file's address.
            if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
            {
                virtualDirectoryName = _appSettings?.VirtualDirectory?.Name ?? throw new ArgumentException("Virtual Directory Name cannot be null.", nameof(_appSettings.VirtualDirectory.Name));
            }

            // In the collection case the new paths overwrite the property and the previously
            // stored files are left on disk.
            if (MediaSaveOptions.HasImageCollection)
                this.SetPropertyValueIfExists(entity, propertyName, files.SaveFilesGetServerPaths(folderPath, webRootPath));
            else
            {
                // The old file is the one stored on the record, not one the client names.
                var stored = await _service.GetByIdAsync(this.GetPropertyValueIfExists<EntityType, object>(entity, nameof(IEntity.Id))?.ToString());
                // With no stored record, or an empty stored path, no old file is deleted and the
                // new file is still saved.
                var existingPath = stored == null ? null : this.GetPropertyValueIfExists<ModelType, string>(stored, propertyName);

                if (!string.IsNullOrEmpty(existingPath))
                {
                    // The old file is deleted before the new one is saved, so a failing save
                    // leaves the record's old path pointing at a removed file until the update
                    // completes.
                    var dynamicUri = this.Request.CheckAndGetDynamicUri(existingPath, virtualDirectoryName);

                    files.DeleteFileFromServer(dynamicUri, webRootPath);
                }
                this.SetPropertyValueIfExists(entity, propertyName, files.SaveFileGetServerPath(folderPath, webRootPath));
            }
        }

        // Answers 200 with the model returned by `UpdateAsync`, not the one that was posted.
        model = await _service.UpdateAsync(entity);
        return StatusCode(StatusCodes.Status200OK, model);
    }

    #endregion PUT

    #region DELETE

    [HttpDelete("{id}")]
    public virtual async Task<IActionResult> Delete(string id)
    {
        // The `{id}` route segment normally supplies a value, so this branch is reached only when
        // binding yields null.
        if (id == null) return this.NotFound(id);

        var model = await _service.DeleteAsync(id);

        return this.StatusCode(StatusCodes.Status200OK, model);
    }

    #endregion DELETE

    #region PURGE

    /// <summary>
    /// Shares the id handling of `Delete` but calls `PurgeAsync`; how the two differ is decided by
    /// the repository.
    /// </summary>
    [HttpDelete("{id}/[action]")]
    public virtual async Task<IActionResult> Purge(string id)
    {
        if (id == null) return this.NotFound(id);

        var model = await _service.PurgeAsync(id);
        return this.StatusCode(StatusCodes.Status200OK, model);
    }

    #endregion PURGE

    #endregion Methods

    #region Protected/Internal/Private Methods

    /// <summary>
    /// A null model, or an `ItemsCount` of 0 or null, yields a default `PagedResult` without
    /// `Limit`, `Offset` or totals. The `Select` is deferred, so items are mapped only when the
    /// result is enumerated, for example during serialization.
    /// </summary>
    protected internal PagedResult<ModelType> MapToPagedResult(PagedResult<EntityType> model)
    {
        var result = new PagedResult<ModelType>();

        if (model != null && model?.ItemsCount > 0)
        {
            var items = model?.Items?.Select(x => this.MapToModel(x));

            result = new PagedResult<ModelType>
            {
                Items = items,
                Limit = model?.Limit,
                Offset = model?.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount
            };
        }

        return result;
    }

    /// <summary>
    /// Unlike the typed overload, it keeps paging metadata when there are zero items. It also
    /// materializes the mapped items with `[..]`, so mapping happens here.
    /// </summary>
    protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
    {
        if (model == null) return new PagedResult<object>();

        var items = model?.Items?.Select(x => this.MapToModel(x)) ?? Enumerable.Empty<object>();

        var result = new PagedResult<object>()
        {
            Items = [.. items],
            Limit = model?.Limit,
            Offset = model?.Offset,
            ItemsCount = model.ItemsCount,
            TotalItemsCount = model.TotalItemsCount
        };

        return result;
    }

    /// <summary>
    /// Recomputed on each read. It recognises the non-generic `IEntity` and the `int`, `long`,
    /// `double`, `char` and `string` key variants; any other key type counts as not an entity.
    /// </summary>
    protected internal bool IsIEntity => typeof(IEntity).IsAssignableFrom(typeof(EntityType)) || typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) || typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) || typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) || typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) || typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Checks a runtime instance, so a subclass of `EntityType` implementing one of these
    /// interfaces also passes.
    /// </summary>
    protected internal bool ImplementsEntity(EntityType item) => item is IEntity || item is IEntity<int> || item is IEntity<long> || item is IEntity<double> || item is IEntity<char> || item is IEntity<string>;

    protected bool IsNamedEntity => typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));

    protected bool IsSoftDeletable => typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

    protected bool IsAuditable => typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

    protected bool IsAppClientType => typeof(IAppClient).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// The `?.` makes this return null when no mapper was injected.
    /// </summary>
    protected internal IEnumerable<ModelType> MapToIEnumerable(IEnumerable<EntityType> model) => _mapper?.Map<IEnumerable<ModelType>>(model);

    protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) => _mapper?.Map<IEnumerable<object>>(model);

    protected internal List<ModelType> MapToList(IEnumerable<EntityType> model) => _mapper?.Map<List<ModelType>>(model);

    protected internal List<object> MapToList(IEnumerable<object> model) => _mapper?.Map<List<object>>(model);

    /// <summary>
    /// Unlike its siblings this uses `_mapper` without `?.`, so a missing mapper throws here.
    /// </summary>
    protected internal ModelType MapToModel(EntityType model) => _mapper.Map<ModelType>(model);

    protected internal object MapToModel(object model) => _mapper?.Map<object>(model);

    #endregion Protected/Internal/Private Methods
}
