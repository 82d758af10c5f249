/*
 * Supplies generic REST write endpoints that map a client model to an entity with AutoMapper and
 * pass it to a repository taken from the unit of work. Post and Put share one pipeline: reject a
 * null model or a null mapping, stamp CreatedBy or UpdatedBy when the entity is auditable,
 * optionally save uploaded form files and write their paths onto a configured property, then
 * create or update through the repository. Put also removes the file already stored on the record,
 * but only when its path resolves inside the configured media folder. Delete and Purge pass an id
 * to the repository. The remaining members are mapping helpers and type checks on the entity.
 */
using AutoMapper;
using RalraTra.EntityFramework.Repository.Interfaces;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Hosting;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Paging;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Primitives.Types.Models;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.ObjectPool;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace RalraTra.Web.Rest;

/// <summary>
/// Derived controllers fix the entity, the client model, the EF Core context and a unit-of-work
/// type over that context; the repository is typed over the first three.
/// </summary>
public abstract class BaseWriteOperationsControllerAsync<EntityType, ModelType, DBContextType, IUnitOfWorkType> : BaseControllerAsync<DBContextType, IUnitOfWorkType>
where EntityType : class
where ModelType : class
where DBContextType : DbContext
where IUnitOfWorkType : class, IUnitOfWork<DBContextType>
{
    /// <summary>
    /// Set once in the constructor; every endpoint in this class reaches the database only through
    /// it.
    /// </summary>
    protected readonly IRepositoryAsync<EntityType, ModelType, DBContextType> _service;

    public BaseWriteOperationsControllerAsync(
        IUnitOfWorkType uow
        , IMapper mapper
        , IOptions<PagingOptions>? defaultPagingOptions = null
        , IOptions<AppSettings>? appSettingOptions = null
        , IWebHostEnvironment? env = null
        , MediaSaveOptions? mediaSaveOptions = null
        ) : base(uow, mapper, defaultPagingOptions, appSettingOptions, env)
    {
        // Resolved by convention: for an entity type named Product, the unit of work must expose a
        // public property ProductService whose value implements the repository interface. With no
        // such property, GetProperty returns null and the field stays null; a value of another
        // type makes the cast throw.
        _service = (IRepositoryAsync<EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType)
                        .GetProperty(typeof(EntityType).Name + "Service")?
                        .GetValue(_uow);

        // Falls back to a default instance, so later reads of the options do not depend on a
        // non-null constructor argument.
        MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
    }

    [HttpPost]
    public virtual async Task<IActionResult> Post(ModelType model)
    {
        // A body that fails to bind arrives as null; returning 400 here keeps it away from the
        // mapper and the repository.
        if (model == null)
            return BadRequest(model);

        EntityType entity = _mapper.Map<EntityType>(model);

        if (entity == null)
            return BadRequest(model);

        if (IsAuditable)
        {
            // Stamping happens after mapping, so any CreatedBy sent by the client is overwritten
            // when the entity has that property. When no user id can be read, the fixed text
            // Missing Account ID is stored instead.
            SetPropertyValueIfExists(entity, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
        }

        if (HasValidFileUpload && MediaSaveOptions != null)
        {
            var formFiles = HttpContext?.Request?.Form?.Files;
            // A root path is required only once an upload is being handled; without one the
            // request throws rather than saving files to an unknown place.
            var serverRootPath = ContentOrWebRootPath ?? throw new ArgumentNullException(nameof(ContentOrWebRootPath), "Content/Web Root Path cannot be null.");
            var propName = string.Empty;
            var folderPath = string.Empty;

            if (MediaSaveOptions != null)
            {
                propName = MediaSaveOptions.PropertyName ?? throw new ArgumentNullException(nameof(MediaSaveOptions.PropertyName), "Property Name cannot be null.");
                folderPath = MediaSaveOptions.FolderPath ?? throw new ArgumentNullException(nameof(MediaSaveOptions.FolderPath), "Folder Path cannot be null.");
            }

            // With the virtual directory switched on, its name must be set, otherwise the request
            // throws ArgumentException before any file is written.
            if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
            {
                if (_appSettings?.VirtualDirectory?.Name == null)
                {
                    throw new ArgumentException("Virtual Directory Name cannot be null.", nameof(_appSettings.VirtualDirectory.Name));
                }
            }

            // HasImageCollection is compared to true, so false and null both take the single-file
            // branch.
            if (MediaSaveOptions.HasImageCollection == true)
            {
                SetPropertyValueIfExists(entity, propName, formFiles?.SaveFilesGetServerPaths(folderPath, serverRootPath));
            }
            else
            {
                SetPropertyValueIfExists(entity, propName, formFiles?.SaveFileGetServerPath(folderPath, serverRootPath));
            }
        }

        // Creation runs after all stamping and file saving, and the 201 response carries the
        // entity rather than a mapped model.
        await _service.CreateAsync(entity);

        return StatusCode(StatusCodes.Status201Created, entity);
    }

    [HttpPut]
    public virtual async Task<IActionResult> Put(ModelType model)
    {
        if (model == null)
            return BadRequest(model);

        EntityType entity = _mapper.Map<EntityType>(model);

        if (entity == null)
            return BadRequest(model);

        if (IsAuditable)
        {
            // Same rule as in Post: the client's UpdatedBy is replaced, or the fixed fallback text
            // is stored when there is no user id.
            SetPropertyValueIfExists(entity, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
        }

        if (HasValidFileUpload && MediaSaveOptions != null)
        {
            var formFiles = HttpContext?.Request?.Form?.Files;
            var serverRootPath = ContentOrWebRootPath ?? throw new ArgumentNullException(nameof(ContentOrWebRootPath), "Content/Web Root Path cannot be null.");
            var propName = string.Empty;
            var folderPath = string.Empty;
            var virtualDirectoryName = string.Empty;

            if (MediaSaveOptions != null)
            {
                propName = MediaSaveOptions.PropertyName ?? throw new ArgumentNullException(nameof(MediaSaveOptions.PropertyName), "Property Name cannot be null.");
                folderPath = MediaSaveOptions.FolderPath ?? throw new ArgumentNullException(nameof(MediaSaveOptions.FolderPath), "Folder Path cannot be null.");
            }

            if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
            {
                // Kept for the old-file lookup below; it stays empty when the virtual directory is
                // off.
                virtualDirectoryName = _appSettings?.VirtualDirectory?.Name;

                if (virtualDirectoryName == null)
                {
                    throw new ArgumentException("Virtual Directory Name cannot be null.", nameof(_appSettings.VirtualDirectory.Name));
                }
            }

            if (MediaSaveOptions.HasImageCollection == true)
            {
                // A collection upload only writes the new paths; this branch deletes no earlier
                // files.
                SetPropertyValueIfExists(entity, propName, formFiles?.SaveFilesGetServerPaths(folderPath, serverRootPath));
            }
            else
            {
                // The old file is the one stored on the record, not one the client names.
                var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, object>(entity, nameof(IEntity.Id))?.ToString());
                // The record's current value is read by its Id; when no record is found or the
                // property is empty, no deletion is attempted.
                var urlProp = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, propName);
                
                if (!string.IsNullOrEmpty(urlProp)) {
                    var existingPath = Request.CheckAndGetDynamicUri(urlProp, virtualDirectoryName);

                    // IsWithinFolder guards the delete, so a stored value that resolves outside
                    // the media folder never removes a file. The old file is removed before the
                    // new one is saved.
                    if (!string.IsNullOrEmpty(existingPath) && IsWithinFolder(existingPath, folderPath, serverRootPath))
                    {
                        formFiles?.DeleteFileFromServer(existingPath, serverRootPath);
                    }
                }

                SetPropertyValueIfExists(entity, propName, formFiles?.SaveFileGetServerPath(folderPath, serverRootPath));
            }

        }


        await _service.UpdateAsync(entity);

        // The 200 response returns the mapped entity as sent to the repository, not a freshly read
        // record.
        return StatusCode(StatusCodes.Status200OK, entity);
    }

    /// <summary>
    /// Delete calls the repository's DeleteAsync and answers 200 with whatever that call returns.
    /// </summary>
    [HttpDelete("{id}")]
    public virtual async Task<IActionResult> Delete(string id)
    {
        if (id == null)
            return NotFound(id);

        var deletedItem = await _service.DeleteAsync(id);

        return StatusCode(StatusCodes.Status200OK, deletedItem);
    }

    /// <summary>
    /// The action token routes this as {id}/Purge, reaching PurgeAsync rather than DeleteAsync.
    /// </summary>
    [HttpDelete("{id}/[action]")]
    public virtual async Task<IActionResult> Purge(string id)
    {
        if (id == null)
            return NotFound(id);

        var result = await _service.PurgeAsync(id);

        return StatusCode(StatusCodes.Status200OK, result);
    }

    protected internal PagedResult<ModelType> MapToPagedResult(PagedResult<EntityType> model)
    {
        PagedResult<ModelType> pagedResults = new PagedResult<ModelType>();

        // Null input, or an ItemsCount that is zero or null, yields an empty PagedResult. Items is
        // a deferred Select, so mapping runs each time the result is enumerated.
        if (model != null && model?.ItemsCount > 0)
        {
            var data = model?.Items?.Select(x => _mapper.Map<ModelType>(x));

            pagedResults = new PagedResult<ModelType>()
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

        // Null Items become an empty sequence. The collection expression materialises the mapped
        // items, so each is mapped once.
        var itemsToTransform = model.Items?.Select(x => _mapper.Map<object>(x)) ?? Enumerable.Empty<object>();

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

    /// <summary>
    /// Gets a value indicating whether the EntityType implements IEntity with any of its supported generic type parameters.
    /// </summary>
    protected internal bool IsIEntity =>
        typeof(IEntity).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) ||
        typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Checks if the given item implements the IEntity interface with any of its supported generic type parameter.
    /// </summary>
    /// <param name="item">The item to check.</param>
    /// <returns>True if the item implements the IEntity interface, otherwise False.</returns>
    protected internal bool ImplementsEntity(EntityType item) =>
        item is IEntity ||
        item is IEntity<int> ||
        item is IEntity<long> ||
        item is IEntity<double> ||
        item is IEntity<char> ||
        item is IEntity<string>;

    /// <summary>
    /// These checks test EntityType itself, not an instance. IsAuditable decides whether Post and
    /// Put stamp CreatedBy or UpdatedBy.
    /// </summary>
    protected bool IsNamedEntity =>
        typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));

    protected bool IsSoftDeletable =>
        typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

    protected bool IsAuditable =>
        typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Because of the null-conditional on the mapper, these helpers return null instead of throwing
    /// when no mapper was supplied.
    /// </summary>
    protected internal IEnumerable<ModelType> MapToIEnumerable(IEnumerable<EntityType> model) =>
            _mapper?.Map<IEnumerable<ModelType>>(model);

    protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) => _mapper?.Map<IEnumerable<object>>(model);

    protected internal List<ModelType> MapToList(IEnumerable<EntityType> model) => _mapper?.Map<List<ModelType>>(model);

    protected internal List<object> MapToList(IEnumerable<object> model) => _mapper?.Map<List<object>>(model);
    protected internal ModelType MapToModel(EntityType model) => _mapper.Map<ModelType>(model);

    protected internal object MapToModel(object model) => _mapper?.Map<object>(model);

    /// <summary>
    /// Leading slashes are dropped so Path.Combine keeps both paths under rootPath. Example: with
    /// root /srv/www and folder uploads, /uploads/a.png resolves to /srv/www/uploads/a.png and
    /// passes, while uploads/../app.json resolves to /srv/www/app.json and fails. The trailing
    /// separator stops a sibling such as uploads2 from matching, and the comparison ignores case.
    /// </summary>
    private static bool IsWithinFolder(string relativePath, string folderPath, string rootPath)
    {
        var baseDir = Path.GetFullPath(Path.Combine(rootPath, folderPath.TrimStart('/', '\\')));
        var target = Path.GetFullPath(Path.Combine(rootPath, relativePath.TrimStart('/', '\\')));
        var prefix = baseDir.EndsWith(Path.DirectorySeparatorChar) ? baseDir : baseDir + Path.DirectorySeparatorChar;
        return target.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
