/*
 * Provides generic REST write endpoints (create, update, delete, purge) for one entity type,
 * layered on BaseControllerAsync. Post and Put map the incoming model to an entity with the
 * projection mapper, stamp an audit field when the entity is auditable, attach uploaded files, and
 * then pass the entity to a repository found by reflection on the unit of work. Uploads go to S3
 * when S3 storage is enabled in app settings and to the local content or web root otherwise, and
 * only when MediaSaveOptions is set. Protected helpers test the entity type against marker
 * interfaces and pass paged or listed results through or copy them.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Web.S3Storage.Extensions;
using RalraTra.Web.S3Storage.Interface;
using System.Reflection;

namespace RalraTra.Web.Rest.Controllers.Net8
{
    public abstract class BaseWriteOperationsControllerAsync<IdType, EntityType, ModelType, DBContextType, IUnitOfWorkType>
        (IUnitOfWorkType uow, IProjectionMapper<string, EntityType, ModelType> mapper, IOptions<PagingOptions> defaultPagingOptions = null, IOptions<AppSettings> appSettingOptions = null, IWebHostEnvironment env = null,
        MediaSaveOptions mediaSaveOptions = null, IS3StorageService s3StorageService = null)
        : BaseControllerAsync<DBContextType, IUnitOfWorkType>(uow, defaultPagingOptions, appSettingOptions, env)
    {
        /// <summary>
        /// The repository is found by name: for an entity type called Product this reads a property
        /// named ProductService on the unit-of-work type and casts its value. If no such property
        /// exists, the null-conditional call yields null and _service stays null.
        /// </summary>
        protected readonly IRepositoryAsync<IdType, EntityType, ModelType, DBContextType> _service = (IRepositoryAsync<IdType, EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType).GetProperty($"{typeof(EntityType).Name}Service")?.GetValue(uow);
        protected readonly IProjectionMapper<string, EntityType, ModelType> _mapper = mapper;
        protected readonly IS3StorageService _s3StorageService = s3StorageService;
        /// <summary>
        /// Declared with new so this controller's options hide any member of the same name on the
        /// base class. Post and Put save files only when this is non-null.
        /// </summary>
        public new MediaSaveOptions MediaSaveOptions { get; set; } = mediaSaveOptions;

        [HttpPost]
        public virtual async Task<IActionResult> Post(ModelType model, CancellationToken cancellationToken = default)
        {
            // A null model is rejected before mapping, so the mapper never receives null from this
            // action.
            if (model is null)
            {
                return BadRequest(model);
            }

            // The mapper may return null for a model it cannot convert; that case is answered with
            // 400 just like a null model.
            EntityType? entity = _mapper.ToEntity(model);
            if (entity is null)
            {
                return BadRequest(model);
            }

            if (IsAuditable)
            {
                // The user id comes from the request identity; when any link in that chain is null
                // the literal fallback text is stored, so CreatedBy is never left unset on
                // auditable entities.
                this.SetPropertyValueIfExists(entity, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
            }

            // Files are attached before CreateAsync so the saved keys or paths are persisted in
            // the same create call.
            if (HasValidFileUpload && this.MediaSaveOptions != null)
            {
                var files = HttpContext?.Request?.Form?.Files;

                if (_appSettings?.S3Storage?.IsEnabled ?? false)
                {
                    // S3 is used only when the setting is present and true; a missing S3 section
                    // or null flag falls back to local storage.
                    await this.PostFilesS3StorageAsync(entity, files, cancellationToken);
                }
                else
                {
                    await this.PostFilesLocalStorageAsync(entity, files, cancellationToken);
                }
            }

            await _service.CreateAsync(entity, cancellationToken);

            // The response body is the mapped entity after CreateAsync has run, not the original
            // model.
            return StatusCode(StatusCodes.Status201Created, entity);
        }

        [HttpPut]
        public virtual async Task<IActionResult> Put(ModelType model, CancellationToken cancellationToken = default)
        {
            if (model is null)
            {
                return BadRequest(model);
            }

            EntityType entity = _mapper.ToEntity(model);
            if (entity is null)
            {
                return BadRequest(model);
            }

            if (IsAuditable)
            {
                // Mirrors Post but stamps UpdatedBy, with the same fallback text when no user id
                // can be read.
                this.SetPropertyValueIfExists(entity, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");
            }

            if (HasValidFileUpload && this.MediaSaveOptions != null)
            {
                var files = HttpContext?.Request?.Form?.Files;

                if (_appSettings?.S3Storage?.IsEnabled ?? false)
                {
                    // The storage choice follows the same S3 setting as Post, so a record's files
                    // are replaced in the same store that Post used only if the setting has not
                    // changed.
                    await this.PutFilesS3StorageAsync(entity, model, files, cancellationToken);
                }
                else
                {
                    await this.PutFilesLocalStorageAsync(entity, model, files, cancellationToken);
                }
            }

            await _service.UpdateAsync(entity, cancellationToken);

            return StatusCode(StatusCodes.Status200OK, entity);
        }

        [HttpDelete("{id}")]
        public virtual async Task<IActionResult> Delete(IdType id, CancellationToken cancellationToken = default)
        {
            // Both null and the type's default count as missing: an int id of 0 or a null string
            // id returns 404 without calling the repository.
            if (id == null || id.Equals(default(IdType)))
            {
                return NotFound(id);
            }

            // Whatever DeleteAsync returns is sent back with 200, including null.
            ModelType model = await _service.DeleteAsync(id: id, cancellationToken);

            return StatusCode(StatusCodes.Status200OK, model);
        }

        [HttpDelete("{id}/[action]")]
        public virtual async Task<IActionResult> Purge(IdType id, CancellationToken cancellationToken = default)
        {
            if (id == null || id.Equals(default(IdType)))
            {
                return NotFound(id);
            }

            // The body is only the boolean reported by PurgeAsync; a false result is still sent
            // with status 200.
            bool isPurged = await _service.PurgeAsync(id: id, cancellationToken);

            return StatusCode(StatusCodes.Status200OK, isPurged);
        }

        protected async Task PostFilesS3StorageAsync(EntityType entity, IFormFileCollection files, CancellationToken cancellationToken = default)
        {
            // An empty or absent file collection leaves the entity's file property untouched.
            if (files is null || files.Count == 0)
            {
                return;
            }

            // Each required setting is checked before any upload, so a misconfiguration throws
            // before a file reaches storage.
            var saveOptions = this.MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            var s3StorageService = _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");

            string filePropertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            if (saveOptions.HasImageCollection)
            {
                // In collection mode the property receives all keys returned for the uploaded
                // files, replacing its previous value.
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveToS3StorageGetKeys(s3StorageService, fileFolderPath, cancellationToken));
            }
            else
            {
                // In single mode one key is written to the property named by the save options;
                // SetPropertyValueIfExists does nothing visible here if the entity lacks that
                // property.
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveToS3StorageGetKey(s3StorageService, fileFolderPath, cancellationToken));
            }
        }

        protected async Task PutFilesS3StorageAsync(EntityType entity, ModelType model, IFormFileCollection files, CancellationToken cancellationToken = default)
        {
            if (files is null || files.Count == 0)
            {
                return;
            }

            var saveOptions = this.MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            var s3StorageService = _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");

            string filePropertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            if (saveOptions.HasImageCollection)
            {
                // Collection mode writes the new keys without reading the stored record, so
                // earlier keys are neither looked up nor deleted here.
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveToS3StorageGetKeys(s3StorageService, fileFolderPath, cancellationToken));
            }
            else
            {
                // The old file is the one stored on the record, not one the client names.
                var stored = await _service.GetByIdAsync(this.GetPropertyValueIfExists<EntityType, IdType>(entity, nameof(IEntity.Id)), cancellationToken: cancellationToken);
                // When no record is found for the id, oldFilePath stays null and the delete step
                // is skipped.
                string oldFilePath = stored == null ? null : this.GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);

                if (!string.IsNullOrEmpty(oldFilePath))
                {
                    // The old object is removed before the new upload, so if the upload then fails
                    // the record still holds the old key while the object is already gone.
                    await files.DeleteFileFromS3Storage(s3StorageService, oldFilePath, cancellationToken);
                }

                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveToS3StorageGetKey(s3StorageService, fileFolderPath, cancellationToken));
            }
        }

        protected async Task PostFilesLocalStorageAsync(EntityType entity, IFormFileCollection files, CancellationToken cancellationToken = default)
        {
            if (files is null || files.Count == 0)
            {
                return;
            }

            var saveOptions = this.MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");

            // When a virtual directory is enabled its name must be set; the value is only checked
            // here and discarded, since saving new files does not need it.
            if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
            {
                _ = _appSettings?.VirtualDirectory?.Name ?? throw new InvalidOperationException("Virtual directory name cannot be null.");
            }

            // Files are written under this root path combined with the configured folder path.
            string webRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");
            string filePropertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            if (saveOptions.HasImageCollection)
            {
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveFilesGetServerPathsAsync(fileFolderPath, webRootPath, cancellationToken));
            }
            else
            {
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveFileGetServerPathAsync(fileFolderPath, webRootPath, cancellationToken));
            }
        }

        protected async Task PutFilesLocalStorageAsync(EntityType entity, ModelType model, IFormFileCollection files, CancellationToken cancellationToken = default)
        {
            if (files is null || files.Count == 0)
            {
                return;
            }

            var saveOptions = this.MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            string? webRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");
            string filePropertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            // Stays empty unless a virtual directory is enabled; it is only used to turn a stored
            // path back into one that can be deleted.
            string appSettingsVirtualDirectoryName = string.Empty;
            if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
            {
                appSettingsVirtualDirectoryName = _appSettings?.VirtualDirectory?.Name ?? throw new InvalidOperationException("Virtual directory name cannot be null.");
            }

            if (saveOptions.HasImageCollection)
            {
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveFilesGetServerPathsAsync(fileFolderPath, webRootPath, cancellationToken));
            }
            else
            {
                // The old file is the one stored on the record, not one the client names.
                var stored = await _service.GetByIdAsync(this.GetPropertyValueIfExists<EntityType, IdType>(entity, nameof(IEntity.Id)), cancellationToken: cancellationToken);
                string oldFilePath = stored == null ? null : this.GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);

                if (!string.IsNullOrEmpty(oldFilePath))
                {
                    // The stored value is resolved against the request and the virtual directory
                    // name before deletion, so a stored path that includes the virtual directory
                    // can still be matched to a file under the web root.
                    await files.DeleteFileFromServerAsync(Request.CheckAndGetDynamicUri(oldFilePath, appSettingsVirtualDirectoryName), webRootPath, cancellationToken);
                }

                // The new file is saved after the old one is deleted, and its server path replaces
                // the property value on the entity.
                this.SetPropertyValueIfExists(entity, filePropertyName, await files.SaveFileGetServerPathAsync(fileFolderPath, webRootPath, cancellationToken));
            }
        }

        /// <summary>
        /// A null input yields an empty result, and a null Items list becomes an empty one. Items
        /// are copied into a new list, while Limit, Offset and both counts are carried over
        /// unchanged.
        /// </summary>
        protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
        {
            if (model == null)
            {
                return new PagedResult<object>();
            }

            var modelItems = model.Items ?? [];

            return new PagedResult<object>
            {
                Items = [.. modelItems],
                Limit = model.Limit,
                Offset = model.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount
            };
        }

        /// <summary>
        /// True only for the non-generic IEntity or IEntity with an int, long, double, char or
        /// string key; an entity keyed by any other type, such as Guid, reports false.
        /// </summary>
        protected internal bool IsIEntity => typeof(IEntity).IsAssignableFrom(typeof(EntityType)) ||
                                             typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) ||
                                             typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) ||
                                             typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) ||
                                             typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) ||
                                             typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));

        /// <summary>
        /// Runtime counterpart of IsIEntity that checks an instance against the same six
        /// interfaces; a null item matches none of the patterns and returns false.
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

        /// <summary>
        /// These checks use reflection on the generic argument, so they do not depend on any
        /// instance. IsAuditable decides whether Post and Put stamp CreatedBy or UpdatedBy.
        /// </summary>
        protected bool IsNamedEntity => typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));

        protected bool IsSoftDeletable => typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

        protected bool IsAuditable => typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

        protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model)
        {
            // Returns the same reference without copying, so a caller that enumerates the result
            // re-runs any deferred query behind it.
            return model;
        }

        protected internal List<object> MapToList(IEnumerable<object> model)
        {
            // Enumerates the input once into a new list, forcing any deferred query to execute.
            return [.. model];
        }

        protected internal ModelType MapToModel(EntityType model)
        {
            // Delegates to the projection mapper; its result for a null entity depends on the
            // mapper.
            return _mapper.ToModel(model);
        }

        protected internal object MapToModel(object model)
        {
            // Returns the argument unchanged; overload resolution picks this over the typed
            // overload whenever the static argument type is object.
            return model;
        }
    }
}
