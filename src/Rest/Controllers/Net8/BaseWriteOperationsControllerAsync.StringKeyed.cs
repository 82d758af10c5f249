/*
 * Generic HTTP write endpoints (create, update, delete, purge) for one entity type, with a string
 * id in the delete routes. Post and Put map the incoming model to an entity through the injected
 * mapper and stamp an audit user when the entity type implements IAuditable. When the request
 * carries a valid upload, they store the form files either in S3 or under the local content or web
 * root and write the resulting key or path into the property named by MediaSaveOptions. Only then
 * is the entity passed to the repository resolved from the unit of work. Every endpoint sends any
 * exception to HandleExceptionAsync, and the file also holds type-inspection and pass-through
 * mapping helpers.
 */
using System.Collections;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Net8.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Web.Rest.Results;
using RalraTra.Web.S3Storage.Extensions;
using RalraTra.Web.S3Storage.Interface;

namespace RalraTra.Web.Rest.Controllers.Net8;

/// <summary>
/// Abstract base for write controllers; derived classes supply the concrete entity, model, context
/// and unit-of-work types and can override any endpoint.
/// </summary>
public abstract class BaseWriteOperationsControllerAsync<EntityType, ModelType, DBContextType, IUnitOfWorkType> : BaseControllerAsync<DBContextType, IUnitOfWorkType>
{
    /// <summary>
    /// Resolved by reflection in the constructor rather than injected, so it is null when the unit
    /// of work exposes no matching property.
    /// </summary>
    protected readonly IRepositoryAsync<EntityType, ModelType, DBContextType> _service;
    protected readonly IProjectionMapper<string, EntityType, ModelType> _mapper;
    /// <summary>
    /// Optional; only the S3 upload helpers need it, and they throw InvalidOperationException when
    /// it is null.
    /// </summary>
    protected readonly IS3StorageService _s3StorageService = null;
    public BaseWriteOperationsControllerAsync(IUnitOfWorkType uow, IProjectionMapper<string, EntityType, ModelType> mapper, IOptions<PagingOptions> defaultPagingOptions = null, IOptions<AppSettings> appSettingOptions = null, IWebHostEnvironment env = null, MediaSaveOptions mediaSaveOptions = null, IS3StorageService s3StorageService = null) : base(uow, defaultPagingOptions, appSettingOptions, env)
    {
        _mapper = mapper;
        _s3StorageService = s3StorageService;

        // Looks for a property named after the entity type plus "Service" on the unit-of-work
        // type, e.g. entity Product gives ProductService. A missing property yields null through
        // the null-conditional calls, while a property of an incompatible type makes the explicit
        // cast throw InvalidCastException.
        _service = (IRepositoryAsync<EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType)
            .GetProperty($"{typeof(EntityType).Name}Service")?
            .GetValue(_uow);

        // Falls back to default-constructed options when none are injected, so the endpoint checks
        // on MediaSaveOptions do not stop uploads for that reason alone.
        MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
    }

    [HttpPost]
    public virtual async Task<IActionResult> Post(ModelType model, CancellationToken cancellationToken = default)
    {
        try
        {
            // A null body gets a 400 before any mapping or storage work happens.
            if (model is null) return BadRequest(model);

            var entity = _mapper.ToEntity(model);
            // A mapper that returns null is treated like a missing body, also giving 400.
            if (entity is null) return BadRequest(model);

            if (IsAuditable)
            {
                // The property is set by name, and a fixed placeholder string is stored when the
                // caller has no resolvable user id, so CreatedBy is still written.
                SetPropertyValueIfExists(entity, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
            }

            // File handling runs only when the base reports a valid upload; otherwise any file
            // property keeps whatever the mapper produced.
            if (HasValidFileUpload && MediaSaveOptions is not null)
            {
                var files = HttpContext?.Request?.Form?.Files;

                // The `is true` pattern treats a null settings object or null S3 section as
                // disabled, so those cases fall through to local storage.
                if (_appSettings?.S3Storage?.IsEnabled is true)
                {
                    await PostFilesS3StorageAsync(entity, files, cancellationToken);
                }
                else
                {
                    await PostFilesLocalStorageAsync(entity, files, cancellationToken);
                }
            }

            // Persisting comes after the uploads so the saved record already carries the new file
            // key or path.
            await _service.CreateAsync(entity, cancellationToken);

            // Returns 201 with the entity that was saved, not the mapped model.
            return StatusCode(StatusCodes.Status201Created, entity);
        }
        catch (Exception ex)
        {
            return await HandleExceptionAsync(ex, cancellationToken);
        }
    }

    [HttpPut]
    public virtual async Task<IActionResult> Put(ModelType model, CancellationToken cancellationToken = default)
    {
        try
        {
            if (model is null) return BadRequest(model);

            var entity = _mapper.ToEntity(model);
            if (entity is null) return BadRequest(model);

            if (IsAuditable)
            {
                // Same auditing rule as Post, but writes UpdatedBy.
                SetPropertyValueIfExists(entity, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
            }

            if (HasValidFileUpload && MediaSaveOptions is not null)
            {
                var files = HttpContext?.Request?.Form?.Files;

                if (_appSettings?.S3Storage?.IsEnabled is true)
                {
                    // Put uses its own helpers because replacing a single file first removes the
                    // one already stored on the record.
                    await PutFilesS3StorageAsync(entity, model, files, cancellationToken);
                }
                else
                {
                    await PutFilesLocalStorageAsync(entity, model, files, cancellationToken);
                }
            }

            // Saved after file replacement, so the updated path is persisted together with the
            // other changes.
            await _service.UpdateAsync(entity, cancellationToken);

            return StatusCode(StatusCodes.Status200OK, entity);
        }
        catch (Exception ex)
        {
            return await HandleExceptionAsync(ex, cancellationToken);
        }
    }

    [HttpDelete("{id}")]
    public virtual async Task<IActionResult> Delete(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            // Only a null id is rejected, and with 404 rather than 400; an empty string still
            // reaches the repository.
            if (id is null) return NotFound(id);

            var model = await _service.DeleteAsync(id, cancellationToken);

            // Responds with whatever the repository's DeleteAsync returns, unchanged.
            return StatusCode(StatusCodes.Status200OK, model);
        }
        catch (Exception ex)
        {
            return await HandleExceptionAsync(ex, cancellationToken);
        }
    }

    /// <summary>
    /// The [action] token becomes the method name, so the route is DELETE {id}/Purge, keeping it
    /// apart from plain Delete on the same id.
    /// </summary>
    [HttpDelete("{id}/[action]")]
    public virtual async Task<IActionResult> Purge(string id, CancellationToken cancellationToken = default)
    {
        try
        {
            if (id is null) return NotFound(id);

            var results = await _service.PurgeAsync(id, cancellationToken);

            return StatusCode(StatusCodes.Status200OK, results);
        }
        catch (Exception ex)
        {
            return await HandleExceptionAsync(ex, cancellationToken);
        }
    }

    protected async Task PostFilesS3StorageAsync(EntityType entity, IFormFileCollection files, CancellationToken cancellationToken = default)
    {
        // No files means nothing to store, and the entity's file property is left as mapped.
        if (files is null || files.Count == 0) return;

        // Each missing option throws InvalidOperationException, which the calling endpoint's catch
        // turns into the HandleExceptionAsync result.
        var mediaSaveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
        var s3StorageService = _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");

        var filePropertyName = mediaSaveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
        var fileFolderPath = mediaSaveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

        // HasImageCollection chooses between storing every file and writing a collection of keys,
        // or storing one file and writing a single key.
        if (mediaSaveOptions.HasImageCollection)
        {
            var serverPaths = await files.SaveToS3StorageGetKeys(s3StorageService, fileFolderPath, cancellationToken);
            SetPropertyValueIfExists(entity, filePropertyName, serverPaths);
        }
        else
        {
            var serverPath = await files.SaveToS3StorageGetKey(s3StorageService, fileFolderPath, cancellationToken);
            SetPropertyValueIfExists(entity, filePropertyName, serverPath);
        }
    }

    protected async Task PutFilesS3StorageAsync(EntityType entity, ModelType model, IFormFileCollection files, CancellationToken cancellationToken = default)
    {
        if (files is null || files.Count == 0) return;

        var mediaSaveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
        var s3StorageService = _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");

        var filePropertyName = mediaSaveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
        var fileFolderPath = mediaSaveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

        if (mediaSaveOptions.HasImageCollection)
        {
            var serverPaths = await files.SaveToS3StorageGetKeys(s3StorageService, fileFolderPath, cancellationToken);
            // In the collection case new keys replace the property value and no earlier objects
            // are deleted.
            SetPropertyValueIfExists(entity, filePropertyName, serverPaths);
        }
        else
        {
            // The old file is the one stored on the record, not one the client names.
            var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, object>(entity, nameof(IEntity.Id))?.ToString(), cancellationToken: cancellationToken);
            // The stored record comes back as ModelType, so the old key is read from the model by
            // the configured property name; a record not found leaves it null.
            var existingServerPath = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);

            // Deletion is skipped when the record had no earlier file, e.g. an empty or null key.
            if (!string.IsNullOrEmpty(existingServerPath))
            {
                // The old object is deleted before the new upload starts.
                await files.DeleteFileFromS3Storage(s3StorageService, existingServerPath, cancellationToken);
            }

            var serverPath = await files.SaveToS3StorageGetKey(s3StorageService, fileFolderPath, cancellationToken);
            SetPropertyValueIfExists(entity, filePropertyName, serverPath);
        }
    }

    protected async Task PostFilesLocalStorageAsync(EntityType entity, IFormFileCollection files, CancellationToken cancellationToken = default)
    {
        if (files is null || files.Count == 0) return;

        var mediaSaveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");

        // Only validates the virtual directory name here; Post never uses the name because there
        // is no old file to resolve.
        if (_appSettings?.VirtualDirectory?.IsEnabled is true)
        {
            if (_appSettings?.VirtualDirectory?.Name is null) throw new InvalidOperationException("Virtual directory name cannot be null.");
        }

        // Files are written relative to this root, which the base class decides between the
        // content root and the web root.
        var webRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");

        var filePropertyName = mediaSaveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
        var fileFolderPath = mediaSaveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

        if (mediaSaveOptions.HasImageCollection)
        {
            var serverPaths = await files.SaveFilesGetServerPathsAsync(fileFolderPath, webRootPath, cancellationToken);
            SetPropertyValueIfExists(entity, filePropertyName, serverPaths);
        }
        else
        {
            var serverPath = await files.SaveFileGetServerPathAsync(fileFolderPath, webRootPath, cancellationToken);
            SetPropertyValueIfExists(entity, filePropertyName, serverPath);
        }
    }

    protected async Task PutFilesLocalStorageAsync(EntityType entity, ModelType model, IFormFileCollection files, CancellationToken cancellationToken = default)
    {
        if (files is null || files.Count == 0) return;

        var mediaSaveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
        var webRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");

        var filePropertyName = mediaSaveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
        var fileFolderPath = mediaSaveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

        // Stays empty when virtual directories are disabled, so no directory prefix is passed to
        // the URI conversion below.
        var virtualDirectoryName = string.Empty;
        if (_appSettings?.VirtualDirectory?.IsEnabled is true)
        {
            virtualDirectoryName = _appSettings?.VirtualDirectory?.Name ?? throw new InvalidOperationException("Virtual directory name cannot be null.");
        }

        if (mediaSaveOptions.HasImageCollection)
        {
            var serverPaths = await files.SaveFilesGetServerPathsAsync(fileFolderPath, webRootPath, cancellationToken);
            // As with S3, a collection upload replaces the stored paths without deleting earlier
            // files.
            SetPropertyValueIfExists(entity, filePropertyName, serverPaths);
        }
        else
        {
            // The old file is the one stored on the record, not one the client names.
            var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, object>(entity, nameof(IEntity.Id))?.ToString(), cancellationToken: cancellationToken);
            // Reads the previous path from the stored model, with the same lookup as the S3
            // variant.
            var existingServerPath = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);

            if (!string.IsNullOrEmpty(existingServerPath))
            {
                // The stored path is first converted with CheckAndGetDynamicUri using the request
                // and the virtual directory name, then deleted under the same root used for
                // saving.
                await files.DeleteFileFromServerAsync(Request.CheckAndGetDynamicUri(existingServerPath, virtualDirectoryName), webRootPath, cancellationToken);
            }

            var serverPath = await files.SaveFileGetServerPathAsync(fileFolderPath, webRootPath, cancellationToken);
            SetPropertyValueIfExists(entity, filePropertyName, serverPath);
        }
    }

    /// <summary>
    /// Builds a fresh PagedResult with the items copied into a new collection; a null input gives
    /// an empty result and null Items give zero items, while paging numbers are copied as they are.
    /// </summary>
    protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
    {
        if (model is null) return new PagedResult<object>();

        var items = model.Items ?? Array.Empty<object>();
        return new PagedResult<object>
        {
            Items = [.. items],
            Limit = model.Limit,
            Offset = model.Offset,
            ItemsCount = model.ItemsCount,
            TotalItemsCount = model.TotalItemsCount
        };
    }

    /// <summary>
    /// A type-level check against the non-generic IEntity and five closed generic forms; an entity
    /// keyed by any other type, e.g. IEntity&lt;Guid&gt;, evaluates to false.
    /// </summary>
    protected internal bool IsIEntity => typeof(IEntity).IsAssignableFrom(typeof(EntityType)) ||
                                        typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) ||
                                        typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) ||
                                        typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) ||
                                        typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) ||
                                        typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Instance counterpart of IsIEntity covering the same six interfaces; a null item matches none
    /// of the `is` tests and returns false.
    /// </summary>
    protected internal bool ImplementsEntity(EntityType item)
    {
        return item is IEntity ||
               item is IEntity<int> ||
               item is IEntity<long> ||
               item is IEntity<double> ||
               item is IEntity<char> ||
               item is IEntity<string>;
    }

    protected bool IsNamedEntity => typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));

    protected bool IsSoftDeletable => typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Decides at type level whether Post and Put stamp CreatedBy or UpdatedBy.
    /// </summary>
    protected bool IsAuditable => typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

    /// <summary>
    /// Pass-through that returns the same reference without copying or enumerating it.
    /// </summary>
    protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model)
    {
        return model;
    }

    protected internal List<object> MapToList(IEnumerable<object> model)
    {
        // Enumerates the sequence into a new list; a null argument makes the LINQ call throw
        // ArgumentNullException.
        return model.ToList();
    }

    /// <summary>
    /// The only mapping helper that uses the mapper; the object overload is chosen whenever the
    /// argument's static type is not EntityType.
    /// </summary>
    protected internal ModelType MapToModel(EntityType model)
    {
        return _mapper.ToModel(model);
    }

    protected internal object MapToModel(object model)
    {
        // Returns the input unchanged.
        return model;
    }

    /// <summary>
    /// Virtual so derived controllers can change error responses; every endpoint returns its result
    /// for any caught exception. It completes synchronously and does not observe the cancellation
    /// token.
    /// </summary>
    protected virtual Task<IActionResult> HandleExceptionAsync(Exception exception, CancellationToken cancellationToken = default)
    {
        // Full detail outside production only, as in ApiExceptionFilter; with no environment, as in production.
        IActionResult result = _env != null && !_env.IsProduction()
            ? new ApiExceptionDetailResult(exception)
            : new ApiExceptionResult("Please report this issue to our dev team");
        return Task.FromResult(result);
    }
}
