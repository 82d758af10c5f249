/*
 * A generic base for read-only REST controllers that finds its repository on the unit of work by
 * reflection and serves list, single-item and paged GET endpoints from it. Filters, includes and
 * projections are injected from the service container, not the query string. When no filter is
 * supplied, the single-item and paged endpoints build one from the interfaces the entity type
 * implements. The remaining members map entities to models with AutoMapper and test which of those
 * interfaces the entity type implements.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Interfaces;
using RalraTra.Primitives.Types.Interfaces;
using Microsoft.Extensions.Options;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Query;

namespace RalraTra.Web.Rest {
    public abstract class BaseReadOperationsControllerAsync<EntityType, ModelType, DBContextType, IUnitOfWorkType>
        : BaseControllerAsync<DBContextType, IUnitOfWorkType> where EntityType : class where DBContextType : class where IUnitOfWorkType : class, IUnitOfWorkSetup<DBContextType> {
        protected readonly IRepositoryAsync<EntityType, ModelType, DBContextType> _service;
        public BaseReadOperationsControllerAsync(IUnitOfWorkType uow, IMapper mapper, IOptions<PagingOptions>? defaultPagingOptions = null, IOptions<AppSettings>? appSettingOptions = null, IWebHostEnvironment? env = null, MediaSaveOptions? mediaSaveOptions = null)
            : base(uow, mapper, defaultPagingOptions, appSettingOptions, env) {

            // The repository is found by naming convention: for an entity type named Order, this
            // reads the property OrderService on IUnitOfWorkType. If no such property exists, the
            // ?. yields null and _service stays null, so every endpoint fails when it is called. A
            // property of a different type throws InvalidCastException here in the constructor.
            _service = (IRepositoryAsync<EntityType, ModelType, DBContextType>)typeof(IUnitOfWorkType).GetProperty(typeof(EntityType).Name + "Service")?.GetValue(_uow);

            MediaSaveOptions = mediaSaveOptions ?? new MediaSaveOptions();
        }


        [HttpGet]
        public virtual async Task<IActionResult> Get([FromQuery] SortOptions<EntityType, ModelType> sortOptions = null,
            [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null,            
            [FromServices] Expression<Func<EntityType, bool>> where = null,
            [FromServices] Func<EntityType, ModelType> select = null,
            [BindNever] bool trackable = false,
            [BindNever]
            bool getSoftDeleted = false) {

            // Because trackable and getSoftDeleted are marked BindNever, a request cannot set them
            // and they arrive as false. Only a derived override can pass other values.
            var result = await _service.GetAsync(include, where, select, sortOptions, trackable, getSoftDeleted);
            return Ok(result);
        }


        [HttpGet("{id}")]
        public virtual async Task<IActionResult> Get(string id, [FromServices] Func<IQueryable<EntityType>, IIncludableQueryable<EntityType, object>> include = null,            
            [FromServices] Expression<Func<EntityType, bool>> where = null) {

            // A missing or empty id is answered with 400 before any query runs.
            if (string.IsNullOrEmpty(id))
                return BadRequest(id);

            // A filter is built only when none was injected. If the entity type implements none of
            // the IEntity forms, where stays null and the repository gets no filter.
            if (!string.IsNullOrEmpty(id) && where == null) {
                // For soft-deletable entities, the filter also requires IsDeleted to be false. A
                // deleted row therefore produces 404 even though its id matches.
                if (this.IsIEntity && this.IsSoftDeletable)
                {
                    where = x => x != null &&
                                ((IEntity)x).Id == id &&
                                ((ISoftDeletable)x).IsDeleted == false;
                }
                else if (this.IsIEntity)
                {
                    where = x => x != null &&
                                ((IEntity)x).Id == id;
                }
            }


            
            var item = await _service.GetFirstOrDefaultAsync(where, include);

            // No match returns 404 with the requested id as the body.
            if (item == null)
                return NotFound(id);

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
            [BindNever] bool getSoftDeleted = false) {
            
            // Values missing from the query are taken from the configured defaults. For example,
            // with Limit=20 in the query and a default whose Offset is null, Offset becomes 0 and
            // Limit stays 20. If no default options are registered, the ?. leaves both values
            // null.
            pagingOptions.Offset ??= _defaultPagingOptions?.Offset.GetValueOrDefault();
            pagingOptions.Limit ??= _defaultPagingOptions?.Limit.GetValueOrDefault();


            // Without an injected filter, soft-deleted rows are left out of paged results.
            if(where == null && this.IsSoftDeletable)
            {
                where = x => x != null && ((ISoftDeletable)x).IsDeleted == false;
            }


            var result = await _service.PagedAsync(include,
                where,
                select,
                pagingOptions,
                searchOptions,
                sortOptions,
                trackable,
                getSoftDeleted);


            return Ok(result);
        }

        /// <summary>
        /// The result stays empty when model is null or ItemsCount is null or 0. Otherwise the
        /// paging fields are copied and the items are mapped lazily, so mapping runs only when
        /// Items is enumerated.
        /// </summary>
        protected internal PagedResult<ModelType> MapToPagedResult(PagedResult<EntityType> model) {
            var result = new PagedResult<ModelType>();

            if (model != null && model?.ItemsCount > 0) {
                result = new PagedResult<ModelType> {
                    Items = model?.Items?.Select(x => _mapper.Map<ModelType>(x)),
                    Limit = model?.Limit,
                    Offset = model?.Offset,
                    ItemsCount = model.ItemsCount,
                    TotalItemsCount = model.TotalItemsCount
                };
            }

            return result;
        }


        /// <summary>
        /// Unlike the typed overload, this copies the paging fields even when ItemsCount is 0. The
        /// collection expression maps the items at once, and a null Items becomes an empty
        /// collection.
        /// </summary>
        protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model) {
            if (model == null) return new PagedResult<object>();

            var result = new PagedResult<object>() {
                Items = [.. (model.Items?.Select(x => _mapper.Map<object>(x)) ?? Enumerable.Empty<object>())],
                Limit = model.Limit,
                Offset = model.Offset,
                ItemsCount = model.ItemsCount,
                TotalItemsCount = model.TotalItemsCount
            };

            return result;
        }


        /// <summary>
        /// True only for the non-generic IEntity or one of these five closed IEntity&lt;T&gt;
        /// forms. An entity keyed by any other type, such as Guid, gives false.
        /// </summary>
        protected internal bool IsIEntity {
            get {
                return typeof(IEntity).IsAssignableFrom(typeof(EntityType)) ||
                       typeof(IEntity<int>).IsAssignableFrom(typeof(EntityType)) ||
                       typeof(IEntity<long>).IsAssignableFrom(typeof(EntityType)) ||
                       typeof(IEntity<double>).IsAssignableFrom(typeof(EntityType)) ||
                       typeof(IEntity<char>).IsAssignableFrom(typeof(EntityType)) ||
                       typeof(IEntity<string>).IsAssignableFrom(typeof(EntityType));
            }
        }


        /// <summary>
        /// This is the instance version of the same test; a null item gives false because is never
        /// matches null.
        /// </summary>
        protected internal bool ImplementsEntity(EntityType item) {
            return item is IEntity ||
                   item is IEntity<int> ||
                   item is IEntity<long> ||
                   item is IEntity<double> ||
                   item is IEntity<char> ||
                   item is IEntity<string>;
        }


        protected bool IsNamedEntity {
            get {
                return typeof(INamedEntity).IsAssignableFrom(typeof(EntityType));
            }
        }


        protected bool IsSoftDeletable {
            get {
                return typeof(ISoftDeletable).IsAssignableFrom(typeof(EntityType));
            }
        }


        protected bool IsAuditable {
            get {
                return typeof(IAuditable).IsAssignableFrom(typeof(EntityType));
            }
        }


        /// <summary>
        /// If _mapper is null, this and the other ?. helpers return null instead of throwing.
        /// </summary>
        protected internal IEnumerable<ModelType> MapToIEnumerable(IEnumerable<EntityType> model) {
            return _mapper?.Map<IEnumerable<ModelType>>(model);
        }


        protected internal IEnumerable<object> MapToIEnumerable(IEnumerable<object> model) {
            return _mapper?.Map<IEnumerable<object>>(model);
        }


        protected internal List<ModelType> MapToList(IEnumerable<EntityType> model) {
            return _mapper?.Map<List<ModelType>>(model);
        }


        protected internal List<object> MapToList(IEnumerable<object> model) {
            return _mapper?.Map<List<object>>(model);
        }


        /// <summary>
        /// This overload calls _mapper without a null check, so a missing mapper throws here.
        /// </summary>
        protected internal ModelType MapToModel(EntityType model) {
            return _mapper.Map<ModelType>(model);
        }


        protected internal object MapToModel(object model) {
            return _mapper?.Map<object>(model);
        }

        /// <summary>
        /// The test uses StartsWith, so content types with parameters such as a multipart boundary
        /// still match, and the comparison ignores case. A null HttpContext or an absent content
        /// type gives false.
        /// </summary>
        protected bool IsSupportedContentType {
            get {
                return !String.IsNullOrEmpty(HttpContext?.Request?.ContentType) &&
                    (HttpContext.Request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase)
                    || HttpContext.Request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase));
            }
        }
    }
}
