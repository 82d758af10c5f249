/*
 * Provides a generic, overridable REST controller with list, single-item, paged, create, update,
 * delete and purge endpoints for one entity/model pair, backed by a repository taken from the unit
 * of work. Reads go straight to the repository with optional filters, includes and projections
 * injected from services, and GET by id and Paged add their own filters when none is injected.
 * Writes map the incoming model to an entity and stamp audit fields by property name. When the
 * request carries files, writes save them to S3 or the local web root and put the resulting keys
 * or paths on the entity before the repository call. Reflection-based type checks and small
 * mapping helpers complete it.
 */
using System.Linq.Expressions;
using System.Reflection;
using Amazon.S3;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Net8.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Web.S3Storage.Extensions;
using RalraTra.Web.S3Storage.Interface;

namespace RalraTra.Web.Rest.Controllers.Net8
{
    /// <summary>
    /// The type parameters bind the controller to one entity, its API model, the EF context and the
    /// unit-of-work type whose entity-named property supplies the repository; every action is
    /// virtual so derived controllers can override it.
    /// </summary>
    public abstract class BaseCrudControllerAsync<EntityType, ModelType, DBContextType, IUnitOfWorkType>
        : BaseControllerAsync<DBContextType, IUnitOfWorkType>
    {
        /// <summary>
        /// Resolved once in the constructor by reflection; when it ends up null, each action that
        /// reaches its repository call throws a NullReferenceException.
        /// </summary>
        protected readonly IRepositoryAsync<EntityType, ModelType, DBContextType> _service;
        /// <summary>
        /// Turns incoming models into entities in Post and Put, and entities into models in
        /// MapToModel.
        /// </summary>
        protected readonly IProjectionMapper<string, EntityType, ModelType> _mapper;
        /// <summary>
        /// Only the S3 upload paths use this, and they throw InvalidOperationException when it is
        /// null and a file arrives.
        /// </summary>
        protected readonly IS3StorageService? _s3StorageService;

        public BaseCrudControllerAsync(
            IUnitOfWorkType uow,
            IProjectionMapper<string, EntityType, ModelType> mapper,
            IOptions<PagingOptions>? defaultPagingOptions = null,
            IOptions<AppSettings>? appSettingOptions = null,
            IWebHostEnvironment? env = null,
            MediaSaveOptions? mediaSaveOptions = null,
            IS3StorageService? s3StorageService = null
        )
            : base(uow, defaultPagingOptions, appSettingOptions, env)
        {
            _mapper = mapper;
            _s3StorageService = s3StorageService;

            // Reads a property named after the entity plus "Service", e.g. entity Product reads
            // ProductService from _uow. A missing property gives null through ?. and the cast
            // keeps it null; a property of an unrelated type makes the cast throw
            // InvalidCastException here.
            _service =
                (IRepositoryAsync<EntityType, ModelType, DBContextType>)
                    typeof(IUnitOfWorkType)
                        .GetProperty(typeof(EntityType).Name + "Service")
                        ?.GetValue(_uow);
            // Falls back to a default-constructed options object, but each upload method still
            // checks its PropertyName and FolderPath before use.
            MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
        }

        /// <summary>
        /// Returns every matching item in one response, with no paging and no filter of its own.
        /// trackable and getSoftDeleted are BindNever, so a request cannot set them; they stay
        /// false unless a derived controller passes other values.
        /// </summary>
        [HttpGet]
        public virtual async Task<IActionResult> Get(
            [FromQuery] SortOptions<EntityType, ModelType>? sortOptions = null,
            [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>>? include = null,
            [FromServices] Expression<Func<EntityType, bool>>? where = null,
            [FromServices] Func<EntityType, ModelType>? select = null,
            [BindNever] bool trackable = false,
            [BindNever] bool getSoftDeleted = false,
            CancellationToken cancellationToken = default
        )
        {
            var results = await _service.GetAsync(
                include: include,
                where,
                select: select,
                sortOptions,
                trackable: trackable,
                getSoftDeleted: getSoftDeleted,
                cancellationToken: cancellationToken
            );
            return Ok(results);
        }

        /// <summary>
        /// Answers 400 for a null or empty id, 404 when nothing matches, and otherwise 200 with the
        /// item.
        /// </summary>
        [HttpGet("{id}")]
        public virtual async Task<IActionResult> Get(
            string id,
            [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>>? include = null,
            [FromServices] Expression<Func<EntityType, bool>>? where = null,
            CancellationToken cancellationToken = default
        )
        {
            if (string.IsNullOrEmpty(id))
                return BadRequest(id);

            // A filter is built only when none was injected; an injected filter is used as given
            // and the id is not added to it. Example: for a soft-deletable IEntity and id "42" the
            // filter matches Id == "42" with IsDeleted false, so a deleted row gives 404.
            if (where == null && IsIEntity && IsSoftDeletable)
                where = x => x != null && ((IEntity)x).Id == id && ((ISoftDeletable)x).IsDeleted == false;
            else if (where == null && IsIEntity)
                where = x => x != null && ((IEntity)x).Id == id;

            // The lookup is always untracked and never includes soft-deleted rows, whatever the
            // caller's settings.
            var item = await _service.GetSingleOrDefaultAsync(
                where,
                include: include,
                trackable: false,
                getSoftDeleted: false,
                cancellationToken: cancellationToken
            );
            if (item == null)
                return NotFound(id);

            return Ok(item);
        }

        /// <summary>
        /// The [action] token makes the route segment the action name, so this answers at
        /// .../Paged.
        /// </summary>
        [HttpGet("[action]")]
        public virtual async Task<IActionResult> Paged(
            [FromQuery] PagingOptions pagingOptions,
            [FromQuery] SearchOptions<EntityType, ModelType>? searchOptions,
            [FromQuery] SortOptions<EntityType, ModelType>? sortOptions,
            [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>>? include = null,
            [FromServices] Expression<Func<EntityType, bool>>? where = null,
            [FromServices] Func<EntityType, ModelType>? select = null,
            [BindNever] bool trackable = false,
            [BindNever] bool getSoftDeleted = false,
            CancellationToken cancellationToken = default
        )
        {
            // Only values the client left out are filled. With default options present, a missing
            // Limit takes the default's Limit, or 0 when that is unset too; with no default
            // options it stays null.
            pagingOptions.Offset ??= _defaultPagingOptions?.Offset.GetValueOrDefault();
            pagingOptions.Limit ??= _defaultPagingOptions?.Limit.GetValueOrDefault();

            // With no injected filter, soft-deletable entities get x => (object)x != null &&
            // ((ISoftDeletable)x).IsDeleted == false, built node by node as the
            // Expression<Func<EntityType, bool>> the where parameter takes. Unlike Get by id, this
            // needs no IEntity. An injected filter replaces it entirely.
            if (where == null && IsSoftDeletable)
            {
                var parameter = Expression.Parameter(typeof(EntityType), "x");
                // Both sides are typed object, so the null comparison is valid for an
                // unconstrained EntityType.
                var notNull = Expression.NotEqual(
                    Expression.Convert(parameter, typeof(object)),
                    Expression.Constant(null, typeof(object))
                );
                // The cast to ISoftDeletable holds because IsSoftDeletable was checked before this
                // block.
                var isDeletedProperty = Expression.Property(
                    Expression.Convert(parameter, typeof(ISoftDeletable)),
                    nameof(ISoftDeletable.IsDeleted)
                );
                var notDeleted = Expression.Equal(isDeletedProperty, Expression.Constant(false));
                var combined = Expression.AndAlso(notNull, notDeleted);
                where = Expression.Lambda<Func<EntityType, bool>>(combined, parameter);
            }

            var results = await _service.PagedAsync(
                include: include,
                where: where,
                select: select,
                pagingOptions: pagingOptions,
                searchOptions: searchOptions,
                sortOptions: sortOptions,
                trackable: trackable,
                getSoftDeleted: getSoftDeleted,
                cancellationToken: cancellationToken
            );

            return Ok(results);
        }

        /// <summary>
        /// Answers 400 for a null body or a model the mapper turns into null, otherwise 201 with
        /// the model CreateAsync returns.
        /// </summary>
        [HttpPost]
        public virtual async Task<IActionResult> Post(ModelType model, CancellationToken cancellationToken = default)
        {
            if (model == null)
                return BadRequest(model);

            var item = _mapper.ToEntity(model);
            if (item == null)
                return BadRequest(model);

            // CreatedBy is set by property name, and "Missing Account ID" is recorded when no user
            // id can be read from the caller's identity.
            if (IsAuditable)
            {
                SetPropertyValueIfExists(
                    item,
                    nameof(IAuditable.CreatedBy),
                    HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID"
                );
            }

            // Files are stored before CreateAsync, so the saved keys or paths go onto the entity
            // and are persisted with it. Only an explicit true for S3 in app settings selects S3;
            // anything else uses the local web root.
            if (HasValidFileUpload && MediaSaveOptions != null)
            {
                // A null or empty collection makes each upload helper return without touching the
                // entity.
                var files = HttpContext?.Request?.Form?.Files;
                if (_appSettings?.S3Storage?.IsEnabled == true)
                    await PostFilesS3StorageAsync(item, files, cancellationToken);
                else
                    await PostFilesLocalStorageAsync(item, files, cancellationToken);
            }

            model = await _service.CreateAsync(item, cancellationToken);

            return StatusCode(StatusCodes.Status201Created, model);
        }

        /// <summary>
        /// Mirrors Post, but stamps UpdatedBy and answers 200 with the model UpdateAsync returns.
        /// The record to update is identified by the mapped entity itself, since the route carries
        /// no id.
        /// </summary>
        [HttpPut]
        public virtual async Task<IActionResult> Put(ModelType model, CancellationToken cancellationToken = default)
        {
            if (model == null)
                return BadRequest(model);
            var item = _mapper.ToEntity(model);
            if (item == null)
                return BadRequest(model);
            if (IsAuditable)
            {
                SetPropertyValueIfExists(
                    item,
                    nameof(IAuditable.UpdatedBy),
                    HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID"
                );
            }

            // The Put variants also take the model and, for a single file, delete the file
            // currently stored on the record before saving the new one.
            if (HasValidFileUpload && MediaSaveOptions != null)
            {
                var files = HttpContext?.Request?.Form?.Files;
                if (_appSettings?.S3Storage?.IsEnabled == true)
                    await PutFilesS3StorageAsync(item, model, files, cancellationToken);
                else
                    await PutFilesLocalStorageAsync(item, model, files, cancellationToken);
            }

            model = await _service.UpdateAsync(item, cancellationToken);
            return StatusCode(StatusCodes.Status200OK, model);
        }

        /// <summary>
        /// Only a null id gives 404; an empty id is passed on to DeleteAsync, and whatever it
        /// returns is sent with 200.
        /// </summary>
        [HttpDelete("{id}")]
        public virtual async Task<IActionResult> Delete(string id, CancellationToken cancellationToken = default)
        {
            if (id == null)
                return NotFound(id);

            var model = await _service.DeleteAsync(id, cancellationToken: cancellationToken);
            return StatusCode(StatusCodes.Status200OK, model);
        }

        /// <summary>
        /// Routed at {id}/Purge because [action] becomes the action name; otherwise it mirrors
        /// Delete but calls PurgeAsync.
        /// </summary>
        [HttpDelete("{id}/[action]")]
        public virtual async Task<IActionResult> Purge(string id, CancellationToken cancellationToken = default)
        {
            if (id == null)
                return NotFound(id);

            var model = await _service.PurgeAsync(id, cancellationToken: cancellationToken);
            return StatusCode(StatusCodes.Status200OK, model);
        }

        #region File Upload Storage Methods

        /// <summary>
        /// Uploads the request's files under FolderPath and sets the property named by
        /// PropertyName: a collection of keys when HasImageCollection is set, else a single key.
        /// </summary>
        protected async Task PostFilesS3StorageAsync(
            EntityType entity,
            IFormFileCollection files,
            CancellationToken cancellationToken = default
        )
        {
            // This returns before the configuration checks, so missing options only matter once
            // files actually arrive.
            if (files == null || files.Count == 0)
                return;

            // All four preconditions are checked before any upload, so a misconfiguration throws
            // without writing to S3.
            var saveOptions =
                MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            var s3StorageService =
                _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");
            string filePropertyName =
                saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath =
                saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            if (saveOptions.HasImageCollection)
                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveToS3StorageGetKeys(s3StorageService, fileFolderPath, cancellationToken)
                );
            else
                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveToS3StorageGetKey(s3StorageService, fileFolderPath, cancellationToken)
                );
        }

        /// <summary>
        /// Same uploads as PostFilesS3StorageAsync. In single-file mode it first removes the object
        /// referenced by the stored record; in collection mode the new keys replace the property
        /// and no earlier object is deleted here.
        /// </summary>
        protected async Task PutFilesS3StorageAsync(
            EntityType entity,
            ModelType model,
            IFormFileCollection files,
            CancellationToken cancellationToken = default
        )
        {
            if (files == null || files.Count == 0)
                return;

            var saveOptions =
                MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            var s3StorageService =
                _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");
            string filePropertyName =
                saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath =
                saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            if (saveOptions.HasImageCollection)
                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveToS3StorageGetKeys(s3StorageService, fileFolderPath, cancellationToken)
                );
            else
            {
                // The old file is the one stored on the record, not one the client names.
                var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, object>(entity, nameof(IEntity.Id))?.ToString(), cancellationToken: cancellationToken);
                // The stored record comes back as a model, so the old value is read through
                // ModelType; a missing record or empty value skips deletion. Example: an entity
                // with Id 7 whose stored model holds a key deletes that key, then uploads the new
                // file and writes its key.
                var oldFileUrl = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);
                if (!string.IsNullOrEmpty(oldFileUrl))
                    await files.DeleteFileFromS3Storage(s3StorageService, oldFileUrl, cancellationToken);

                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveToS3StorageGetKey(s3StorageService, fileFolderPath, cancellationToken)
                );
            }
        }

        /// <summary>
        /// Writes the files below the content or web root under FolderPath and stores the returned
        /// server path, or paths when HasImageCollection is set, on the entity property.
        /// </summary>
        protected async Task PostFilesLocalStorageAsync(
            EntityType entity,
            IFormFileCollection files,
            CancellationToken cancellationToken = default
        )
        {
            if (files == null || files.Count == 0)
                return;

            var saveOptions =
                MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            // When virtual directories are enabled, a missing name throws before any file is
            // written.
            if (_appSettings?.VirtualDirectory?.IsEnabled == true)
            {
                if (_appSettings?.VirtualDirectory?.Name == null)
                    throw new InvalidOperationException("Virtual directory name cannot be null.");
            }
            var webRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");
            string filePropertyName =
                saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath =
                saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

            if (saveOptions.HasImageCollection)
                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveFilesGetServerPathsAsync(fileFolderPath, webRootPath, cancellationToken)
                );
            else
                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveFileGetServerPathAsync(fileFolderPath, webRootPath, cancellationToken)
                );
        }

        /// <summary>
        /// Local-disk counterpart of PutFilesS3StorageAsync: single-file mode deletes the file
        /// named on the stored record and then saves the new one, while collection mode only saves.
        /// </summary>
        protected async Task PutFilesLocalStorageAsync(
            EntityType entity,
            ModelType model,
            IFormFileCollection files,
            CancellationToken cancellationToken = default
        )
        {
            if (files == null || files.Count == 0)
                return;

            var saveOptions =
                MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
            var webRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");
            string filePropertyName =
                saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
            string fileFolderPath =
                saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");
            // Stays empty when virtual directories are off, and is only used to locate the old
            // file for deletion.
            string virtualDirectoryName = string.Empty;
            if (_appSettings?.VirtualDirectory?.IsEnabled == true)
            {
                if (_appSettings?.VirtualDirectory?.Name == null)
                    throw new InvalidOperationException("Virtual directory name cannot be null.");

                // The null-forgiving operators rest on the check just above.
                virtualDirectoryName = _appSettings!.VirtualDirectory!.Name;
            }

            if (saveOptions.HasImageCollection)
                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveFilesGetServerPathsAsync(fileFolderPath, webRootPath, cancellationToken)
                );
            else
            {
                // The old file is the one stored on the record, not one the client names.
                var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, object>(entity, nameof(IEntity.Id))?.ToString(), cancellationToken: cancellationToken);
                var oldFileUrl = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);
                // Before DeleteFileFromServerAsync resolves the stored value against the web root,
                // that value passes through Request.CheckAndGetDynamicUri with the virtual
                // directory name.
                if (!string.IsNullOrEmpty(oldFileUrl))
                    await files.DeleteFileFromServerAsync(
                        Request.CheckAndGetDynamicUri(oldFileUrl, virtualDirectoryName),
                        webRootPath,
                        cancellationToken
                    );

                SetPropertyValueIfExists(
                    entity,
                    filePropertyName,
                    await files.SaveFileGetServerPathAsync(fileFolderPath, webRootPath, cancellationToken)
                );
            }
        }

        #endregion File Upload Storage Methods

        #region Helper Methods

        /// <summary>
        /// Returns a fresh PagedResult holding a copy of the items and the same paging counts. A
        /// null input gives a default-constructed result, and null Items become an empty
        /// collection.
        /// </summary>
        protected internal PagedResult<object> MapToPagedResult(PagedResult<object>? model)
        {
            if (model == null)
                return new PagedResult<object>();

            var items = model.Items ?? Array.Empty<object>();

            return new PagedResult<object>
            {
                Items = [.. items],
                Limit = model.Limit,
                Offset = model.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount,
            };
        }

        /// <summary>
        /// True for the non-generic IEntity or for IEntity&lt;T&gt; with T of Guid, int, long,
        /// double, char or string; any other key type counts as not an entity, and Get by id then
        /// builds no filter of its own.
        /// </summary>
        protected internal bool IsIEntity =>
            typeof(IEntity).IsAssignableFrom(typeof(EntityType))
            || typeof(IEntity<Guid>).IsAssignableFrom(typeof(EntityType))
            || typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType))
            || typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType))
            || typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType))
            || typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType))
            || typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));

        /// <summary>
        /// Checks Guid, int, long and then string, returning the first match, so a type
        /// implementing several of them gets Guid before int. Non-generic IEntity,
        /// IEntity&lt;double&gt; and IEntity&lt;char&gt; reach the NotSupportedException even
        /// though IsIEntity accepts them.
        /// </summary>
        protected internal Type GetIdType()
        {
            if (typeof(IEntity<Guid>).IsAssignableFrom(typeof(EntityType)))
                return typeof(Guid);
            if (typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)))
                return typeof(int);
            if (typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)))
                return typeof(long);
            if (typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType)))
                return typeof(string);

            throw new NotSupportedException($"Unsupported Id type for {typeof(EntityType)}");
        }


        /// <summary>
        /// Instance counterpart of IsIEntity; a null item matches none of the patterns and gives
        /// false.
        /// </summary>
        protected internal bool ImplementsEntity(EntityType item) =>
            item is IEntity
            || item is IEntity<int>
            || item is IEntity<Guid>
            || item is IEntity<long>
            || item is IEntity<double>
            || item is IEntity<char>
            || item is IEntity<string>;

        /// <summary>
        /// These flags test the EntityType type, not instances, and are recomputed on every read.
        /// </summary>
        protected bool IsNamedEntity => typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));
        protected bool IsSoftDeletable => typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));
        protected bool IsAuditable => typeof(IAuditable).IsAssignableFrom(typeof(EntityType));
        protected bool IsAppClientType => typeof(IAppClient).IsAssignableFrom(typeof(EntityType));

        /// <summary>
        /// Passes the sequence through unchanged, whereas MapToList enumerates it once into a new
        /// list.
        /// </summary>
        protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) => model;

        protected internal List<object> MapToList(IEnumerable<object> model) => model.ToList();

        /// <summary>
        /// Overload resolution picks this when the argument is statically an EntityType and
        /// converts it through the mapper; an argument typed object goes to the next overload,
        /// which returns it as is.
        /// </summary>
        protected internal ModelType MapToModel(EntityType model) => _mapper.ToModel(model);

        protected internal object MapToModel(object model) => model;

        #endregion Helper Methods
    }
}
