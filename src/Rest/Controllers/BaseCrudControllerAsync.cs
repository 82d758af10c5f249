/*
 * Serves as a generic, abstract ASP.NET Core controller that exposes list, single-item, paged,
 * create, update, delete and purge endpoints for one entity type, using a repository that it finds
 * on the unit of work. Actions check their ids or models where they take them, hand query pieces
 * (include, where, select, sort, paging) to the repository and wrap the result in an HTTP status.
 * Create and update first map the incoming model to an entity and stamp the current user id into
 * an audit property when the entity is auditable. When the base reports a valid file upload, they
 * also store the request's files in S3 or under the content/web root and write the resulting key
 * or path into the property named by MediaSaveOptions, all before the record is saved. The
 * remaining helpers test which entity interfaces EntityType implements and pass mapped results
 * through.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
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
using RalraTra.EntityFramework.Repository.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using RalraTra.Web.S3Storage.Extensions;
using RalraTra.Web.S3Storage.Interface;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RalraTra.Web.Rest.Controllers;

/// <summary>
/// The repository, mapper and routes are all typed by IdType, EntityType and ModelType, so a
/// concrete controller only closes these generics and supplies a unit of work that holds a matching
/// service.
/// </summary>
public abstract class BaseCrudControllerAsync<IdType, EntityType, ModelType, DBContextType, IUnitOfWorkType>
   : BaseControllerAsync<DBContextType, IUnitOfWorkType>
{
   /// <summary>
   /// Set by reflection in the constructor, not by injection, so it is null when the unit of work
   /// has no matching service property.
   /// </summary>
   protected readonly IRepositoryAsync<IdType, EntityType, ModelType, DBContextType> _service;
   /// <summary>
   /// Turns incoming models into entities for Post and Put, and entities into models for
   /// MapToModel.
   /// </summary>
   protected readonly IProjectionMapper<IdType, EntityType, ModelType> _mapper;
   /// <summary>
   /// Optional; only the S3 helpers need it, and they throw InvalidOperationException when it is
   /// null.
   /// </summary>
   protected readonly IS3StorageService? _s3StorageService;

   public BaseCrudControllerAsync(
      IUnitOfWorkType uow,
      IProjectionMapper<IdType, EntityType, ModelType> mapper,
      IOptions<PagingOptions>? defaultPagingOptions = null,
      IOptions<AppSettings>? appSettingOptions = null,
      IWebHostEnvironment? env = null,
      MediaSaveOptions? mediaSaveOptions = null,
      IS3StorageService? s3StorageService = null)
           : base(uow, defaultPagingOptions, appSettingOptions, env)
   {
      _mapper = mapper;
      _s3StorageService = s3StorageService;
      // Looks up a property named after the entity type, so an entity called Order reads
      // OrderService from the unit of work. If the property is missing, GetProperty yields null
      // and _service stays null. If it exists with another type, the cast throws
      // InvalidCastException.
      _service = (IRepositoryAsync<IdType, EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType)
         .GetProperty($"{typeof(EntityType).Name}Service")?.GetValue(_uow);

      // A default instance keeps the MediaSaveOptions null checks in Post and Put from skipping
      // uploads; its PropertyName and FolderPath are still checked later by the storage helpers.
      MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
   }

   /// <summary>
   /// trackable and getSoftDeleted are [BindNever], so request data cannot set them; they keep
   /// their defaults unless an override passes other values.
   /// </summary>
   [HttpGet]
   public virtual async Task<IActionResult> Get(
      [FromQuery] SortOptions<EntityType, ModelType>? sortOptions = null,
      [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>>? include = null,
      [FromServices] Expression<Func<EntityType, bool>>? where = null,
      [FromServices] Func<EntityType, ModelType>? select = null,
      [BindNever] bool trackable = false,
      [BindNever] bool getSoftDeleted = false,
      CancellationToken cancellationToken = default)
   {
      var result = await _service.GetAsync(include, where, select, sortOptions, trackable, getSoftDeleted, cancellationToken);
      return Ok(result);
   }

   [HttpGet("{id}")]
   public virtual async Task<IActionResult> Get(
      IdType id,
      [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>>? include = null,
      [FromServices] Expression<Func<EntityType, bool>>? where = null,
      CancellationToken cancellationToken = default)
   {
      // Rejects a null id and the type's default, such as 0 for int or Guid.Empty, with 400. For a
      // string id, null is rejected but an empty string passes.
      if (id == null || id.Equals(default(IdType)))
         return BadRequest(id);

      // A where filter given must hold too, so it is joined to the id match.
      var result = where == null
         ? await _service.GetByIdAsync(id, include, cancellationToken: cancellationToken)
         : (await _service.GetAsync(include, Expression.Lambda<Func<EntityType, bool>>(Expression.AndAlso(where.Body,
            Expression.Equal(Expression.Property(where.Parameters[0], nameof(IEntity.Id)), Expression.Constant(id, typeof(IdType)))), where.Parameters),
            cancellationToken: cancellationToken)).FirstOrDefault();

      // Reached when GetByIdAsync returns null or the joined filter matches no row. The join
      // reuses where's own parameter, so x => x.IsActive with id 5 becomes x => x.IsActive && x.Id
      // == 5.
      if (result == null)
         return NotFound(id);

      return Ok(result);
   }

   [HttpGet("[action]")]
   public virtual async Task<IActionResult> Paged(
      [FromQuery] PagingOptions pagingOptions,
      [FromQuery] SearchOptions<EntityType, ModelType> searchOptions,
      [FromQuery] SortOptions<EntityType, ModelType> sortOptions,
      [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>>? include = null,
      [FromServices] Expression<Func<EntityType, bool>>? where = null,
      [FromServices] Func<EntityType, ModelType>? select = null,
      [BindNever] bool trackable = false,
      [BindNever] bool getSoftDeleted = false,
      CancellationToken cancellationToken = default)
   {
      // Defaults fill only values the query string left null. A missing offset with a default
      // Offset of 10 becomes 10, and a default with no Offset gives 0. With no default options at
      // all, the value stays null.
      pagingOptions.Offset ??= _defaultPagingOptions?.Offset.GetValueOrDefault();
      pagingOptions.Limit ??= _defaultPagingOptions?.Limit.GetValueOrDefault();

      var result = await _service.PagedAsync(include, where, select, pagingOptions, searchOptions, sortOptions, trackable, getSoftDeleted, cancellationToken);
      return Ok(result);
   }

   [HttpPost]
   public virtual async Task<IActionResult> Post(
      ModelType model,
      CancellationToken cancellationToken = default)
   {
      if (model == null)
         return BadRequest(model);

      // Post and Put both treat a null mapping result as a bad request rather than passing it to
      // the repository.
      EntityType entity = _mapper.ToEntity(model);

      if (entity == null)
         return BadRequest(model);

      // The CreatedBy value is written by property name, so it is set only if the entity has such
      // a property. A request with no user id stores the literal fallback text.
      if (IsAuditable)
         SetPropertyValueIfExists(entity, nameof(IAuditable.CreatedBy), HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");

      // Files are read from the multipart form of the current request and stored before
      // CreateAsync, so the saved key or path goes into the same insert. If the insert then fails,
      // the stored files remain.
      if (HasValidFileUpload && MediaSaveOptions != null)
      {
         var files = HttpContext?.Request?.Form?.Files;

         // S3 is used only when settings explicitly enable it; missing settings fall back to local
         // storage.
         if (_appSettings?.S3Storage?.IsEnabled ?? false)
         {
            await PostFilesS3StorageAsync(entity, files, cancellationToken);
         }
         else
         {
            await PostFilesLocalStorageAsync(entity, files, cancellationToken);
         }
      }

      // The request's model is replaced by what the repository returns, and that is what the 201
      // body carries.
      model = await _service.CreateAsync(entity, cancellationToken);

      return StatusCode(StatusCodes.Status201Created, model);
   }

   [HttpPut]
   public virtual async Task<IActionResult> Put(
      ModelType model,
      CancellationToken cancellationToken = default)
   {
      if (model == null)
         return BadRequest(model);

      EntityType entity = _mapper.ToEntity(model);

      if (entity == null)
         return BadRequest(model);

      // Same stamping rule as Post, but on UpdatedBy, so CreatedBy is left as the mapper produced
      // it.
      if (IsAuditable)
         SetPropertyValueIfExists(entity, nameof(IAuditable.UpdatedBy), HttpContext?.User?.Identity?.GetUserId() ?? "Missing Account ID");

      if (HasValidFileUpload && MediaSaveOptions != null)
      {
         var files = HttpContext?.Request?.Form?.Files;

         if (_appSettings?.S3Storage?.IsEnabled ?? false)
         {
            // Unlike Post, the Put helpers may delete the previously stored single file before
            // saving the new one.
            await PutFilesS3StorageAsync(entity, model, files, cancellationToken);
         }
         else
         {
            await PutFilesLocalStorageAsync(entity, model, files, cancellationToken);
         }
      }

      // As in Post, the returned model replaces the request's model in the 200 response.
      model = await _service.UpdateAsync(entity, cancellationToken);

      return StatusCode(StatusCodes.Status200OK, model);
   }

   [HttpDelete("{id}")]
   public virtual async Task<IActionResult> Delete(
      IdType id,
      CancellationToken cancellationToken = default)
   {
      // Unlike Get by id, a null or default id here returns 404, not 400.
      if (id == null || id.Equals(default(IdType)))
         return NotFound(id);

      // Whatever DeleteAsync returns is sent back with 200; this action does not turn a failed
      // delete into another status.
      var result = await _service.DeleteAsync(id, cancellationToken);

      return StatusCode(StatusCodes.Status200OK, result);
   }

   /// <summary>
   /// The [action] token makes the route "{id}/Purge", separate from Delete, and calls PurgeAsync
   /// instead of DeleteAsync.
   /// </summary>
   [HttpDelete("{id}/[action]")]
   public virtual async Task<IActionResult> Purge(
      IdType id,
      CancellationToken cancellationToken = default)
   {
      if (id == null || id.Equals(default(IdType)))
         return NotFound(id);

      var result = await _service.PurgeAsync(id, cancellationToken);

      return StatusCode(StatusCodes.Status200OK, result);
   }

   #region S3 Storage
   protected async Task PostFilesS3StorageAsync(
      EntityType entity,
      IFormFileCollection? files,
      CancellationToken cancellationToken = default)
   {
      // With no files, the entity's media property is left as the mapper set it.
      if (files == null || files.Count == 0)
         return;

      var saveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
      var s3 = _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");

      string propertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
      string folderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

      // A collection setting stores every uploaded file and sets the property to the list of keys;
      // otherwise one key is stored.
      if (saveOptions.HasImageCollection)
      {
         SetPropertyValueIfExists(
            entity,
            propertyName,
            await files.SaveToS3StorageGetKeys(
               s3,
               folderPath,
               cancellationToken));
      }
      else
      {
         SetPropertyValueIfExists(
            entity,
            propertyName,
            await files.SaveToS3StorageGetKey(
               s3,
               folderPath,
               cancellationToken));
      }
   }

   /// <summary>
   /// The collection branch only adds the new keys; the keys stored before are not looked up or
   /// removed.
   /// </summary>
   protected async Task PutFilesS3StorageAsync(
      EntityType entity,
      ModelType model,
      IFormFileCollection? files,
      CancellationToken cancellationToken = default)
   {
      if (files == null || files.Count == 0)
         return;

      var saveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");
      var s3StorageService = _s3StorageService ?? throw new InvalidOperationException("S3 storage service is not configured.");

      string filePropertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
      string fileFolderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

      if (saveOptions.HasImageCollection)
      {
         SetPropertyValueIfExists(
            entity,
            filePropertyName,
            await files.SaveToS3StorageGetKeys(
               s3StorageService,
               fileFolderPath,
               cancellationToken));
      }
      else
      {
         // For a single file, the key stored on the record itself (not the one the client sent) is
         // deleted from S3 before the new upload, so the record never keeps pointing at a replaced
         // object. If the upload then fails, the old object is already gone.
         var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, IdType>(entity, nameof(IEntity.Id)), cancellationToken: cancellationToken);
         // The old key is read from the repository's model by the same property name that receives
         // the new key.
         string fileUriString = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);

         if (!string.IsNullOrEmpty(fileUriString))
         {
            await files.DeleteFileFromS3Storage(
               s3StorageService,
               fileUriString,
               cancellationToken);
         }

         SetPropertyValueIfExists(
            entity,
            filePropertyName,
            await files.SaveToS3StorageGetKey(
               s3StorageService,
               fileFolderPath,
               cancellationToken));
      }
   }
   #endregion

   #region Local Storage
   protected async Task PostFilesLocalStorageAsync(
      EntityType entity,
      IFormFileCollection? files,
      CancellationToken cancellationToken = default)
   {
      if (files == null || files.Count == 0)
         return;

      var saveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");

      // When a virtual directory is enabled it must have a name, or the request fails before any
      // file is written.
      if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
      {
         _ = _appSettings?.VirtualDirectory?.Name ?? throw new InvalidOperationException("Virtual directory name cannot be null.");
      }

      // ContentOrWebRootPath comes from the base class; uploads are saved beneath it in
      // FolderPath.
      string contentOrWebRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");
      string propertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
      string folderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

      if (saveOptions.HasImageCollection)
      {
         SetPropertyValueIfExists(
            entity,
            propertyName,
            await files.SaveFilesGetServerPathsAsync(
               folderPath,
               contentOrWebRootPath,
               cancellationToken));
      }
      else
      {
         SetPropertyValueIfExists(
            entity,
            propertyName,
            await files.SaveFileGetServerPathAsync(
               folderPath,
               contentOrWebRootPath,
               cancellationToken));
      }
   }

   protected async Task PutFilesLocalStorageAsync(
      EntityType entity,
      ModelType model,
      IFormFileCollection? files,
      CancellationToken cancellationToken = default)
   {
      if (files == null || files.Count == 0)
         return;

      var saveOptions = MediaSaveOptions ?? throw new InvalidOperationException("Media save options are not configured.");

      string contentOrWebRootPath = ContentOrWebRootPath ?? throw new InvalidOperationException("Content/Web root path cannot be null.");
      string filePropertyName = saveOptions.PropertyName ?? throw new InvalidOperationException("Media save option property name cannot be null.");
      string fileFolderPath = saveOptions.FolderPath ?? throw new InvalidOperationException("Media save option folder path cannot be null.");

      // Stays empty when virtual directories are disabled, so CheckAndGetDynamicUri gets no prefix
      // to resolve.
      string virtualDirectory = string.Empty;

      if (_appSettings?.VirtualDirectory?.IsEnabled ?? false)
      {
         virtualDirectory = _appSettings?.VirtualDirectory?.Name ?? throw new InvalidOperationException("Virtual directory name cannot be null.");
      }

      if (saveOptions.HasImageCollection)
      {
         SetPropertyValueIfExists(
            entity,
            filePropertyName,
            await files.SaveFilesGetServerPathsAsync(
               fileFolderPath,
               contentOrWebRootPath,
               cancellationToken));
      }
      else
      {
         // The stored record is fetched by the id the mapped entity carries; a new or unknown id
         // yields null and skips deletion.
         var stored = await _service.GetByIdAsync(GetPropertyValueIfExists<EntityType, IdType>(entity, nameof(IEntity.Id)), cancellationToken: cancellationToken);
         string filePath = stored == null ? null : GetPropertyValueIfExists<ModelType, string>(stored, filePropertyName);

         if (!string.IsNullOrEmpty(filePath))
         {
            // Converts the stored value, which may include the virtual directory, into a path
            // relative to the content or web root.
            string relativeFilePath = Request.CheckAndGetDynamicUri(filePath, virtualDirectory);

            // The record's path was saved from a client's model, so the old file is deleted only
            // when the resolved path stays inside the content or web root; a value such as "../x"
            // is skipped and the new file is still saved.
            if (IsWithinBasePath(contentOrWebRootPath, relativeFilePath))
            {
               await files.DeleteFileFromServerAsync(
                  relativeFilePath,
                  contentOrWebRootPath,
                  cancellationToken);
            }
         }

         SetPropertyValueIfExists(
            entity,
            filePropertyName,
            await files.SaveFileGetServerPathAsync(
               fileFolderPath,
               contentOrWebRootPath,
               cancellationToken));
      }
   }
   #endregion

   #region Helpers
   /// <summary>
   /// Resolves both paths and checks that the target starts with the base plus a trailing
   /// separator. For base /app/wwwroot, "/uploads/a.png" loses its leading slash and becomes
   /// /app/wwwroot/uploads/a.png, which passes. "../secret" becomes /app/secret and fails. The
   /// added separator keeps /app/wwwroot2 from matching. An empty base means the current directory.
   /// A null or empty path returns false, and the ordinal comparison is case-sensitive.
   /// </summary>
   private static bool IsWithinBasePath(string basePath, string? relativePath)
   {
      if (string.IsNullOrEmpty(relativePath))
         return false;

      string baseFullPath = Path.GetFullPath(string.IsNullOrEmpty(basePath) ? "." : basePath);
      if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar))
         baseFullPath += Path.DirectorySeparatorChar;

      string fullPath = Path.GetFullPath(Path.Combine(baseFullPath, relativePath.TrimStart('/', '\\')));
      return fullPath.StartsWith(baseFullPath, StringComparison.Ordinal);
   }

   /// <summary>
   /// A null input gives an empty result; otherwise items are copied into a new list and the paging
   /// counts are carried over unchanged.
   /// </summary>
   protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model)
   {
      if (model == null)
      {
         return new PagedResult<object>();
      }

      var sourceItems = model.Items ?? Array.Empty<object>();

      return new PagedResult<object>
      {
         Items = [.. sourceItems],
         Limit = model.Limit,
         Offset = model.Offset,
         ItemsCount = model.ItemsCount,
         TotalItemsCount = model.TotalItemsCount
      };
   }

   /// <summary>
   /// True for the non-generic IEntity or any of the listed closed IEntity&lt;T&gt; forms; other
   /// key types give false.
   /// </summary>
   protected internal bool IsIEntity
   {
      get => typeof(IEntity).IsAssignableFrom(typeof(EntityType))
         || typeof(IEntity<Guid>).IsAssignableFrom(typeof(EntityType))
         || typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType))
         || typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType))
         || typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType))
         || typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType))
         || typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));
   }

   /// <summary>
   /// Checks only Guid, int, long and string, in that order. So a double or char key passes
   /// IsIEntity but makes this method throw NotSupportedException.
   /// </summary>
   protected internal Type GetIdType()
   {
      // Determine the ID type based on the IEntity interface
      if (typeof(IEntity<Guid>).IsAssignableFrom(typeof(EntityType)))
      {
         return typeof(Guid);
      }
      else if (typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)))
      {
         return typeof(int);
      }
      else if (typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)))
      {
         return typeof(long);
      }
      else if (typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType)))
      {
         return typeof(string);
      }

      throw new NotSupportedException($"Unsupported Id type for {typeof(EntityType)}");
   }

   /// <summary>
   /// Checks the runtime instance rather than the type, so a null item gives false, and
   /// IEntity&lt;IdType&gt; covers key types outside the fixed list.
   /// </summary>
   protected internal bool ImplementsEntity(EntityType item) =>
      (item is IEntity) ||
      (item is IEntity<IdType>) ||
      (item is IEntity<Guid>) ||
      (item is IEntity<int>) ||
      (item is IEntity<long>) ||
      (item is IEntity<double>) ||
      (item is IEntity<char>) ||
      (item is IEntity<string>);

   /// <summary>
   /// True for the non-generic interface or the one closed over this controller's IdType.
   /// </summary>
   protected bool IsNamedEntity
   {
      get => typeof(INamedEntity).IsAssignableFrom(typeof(EntityType)) || typeof(INamedEntity<IdType>).IsAssignableFrom(typeof(EntityType));
   }

   protected bool IsSoftDeletable => typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));

   protected bool IsAuditable => typeof(IAuditable).IsAssignableFrom(typeof(EntityType));

   protected bool IsAppClientType => typeof(IAppClient).IsAssignableFrom(typeof(EntityType));

   /// <summary>
   /// These pass-throughs give overriding controllers hooks for shaping results; only
   /// MapToModel(EntityType) transforms, via the mapper.
   /// </summary>
   protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) => model;

   protected internal List<object> MapToList(IEnumerable<object> model) => [.. model];

   protected internal ModelType MapToModel(EntityType model) => _mapper.ToModel(model);

   /// <summary>
   /// Returns its argument unchanged. A value typed as EntityType binds to the mapper overload
   /// instead, because it is the closer match.
   /// </summary>
   protected internal object MapToModel(object model) => model;
   #endregion
}
