/*
 * Generic MVC base controller that gives one entity type list, paged-list, create/edit and
 * soft-delete actions, all gated by per-entity permissions named after the entity type. The entity
 * repository is either passed in directly or found by reflection on a unit-of-work object. Each
 * action checks permission first, then calls the repository, maps results through the projection
 * mapper where needed, and returns a view or status code. On writes, audit fields are filled in by
 * reflection, and only when the entity type has properties with those exact names.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Extensions;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.EntityFramework.Repository.Net6;
using RalraTra.EntityFramework.Repository.Net6.Interfaces;
using RalraTra.Web.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace RalraTra.Web.MVC
{
    public class BaseControllerAsync<TEntity, TViewModel, TDBContext, TIUnitOfWork> : Controller
    {
        private readonly TIUnitOfWork _uow;
        /// <summary>
        /// Holds null if the unit of work has no property named after the entity plus "Service".
        /// </summary>
        private readonly IRepositoryAsync<TEntity, TDBContext> _service;
        private readonly IProjectionMapper<string, TEntity, TViewModel> _mapper;
        private readonly IWebHostEnvironment _env;
        /// <summary>
        /// Null when no paging options were injected; Paged then leaves unset values null.
        /// </summary>
        private readonly PagingOptions _defaultPagingOptions;
        private readonly AppSettings _appSettings;

        /// <summary>
        /// Left null unless both app settings and the hosting environment were supplied to the
        /// first constructor.
        /// </summary>
        protected internal String ContentOrWebRootPath { get; private set; }  

        public BaseControllerAsync(
            TIUnitOfWork uow,
            IProjectionMapper<string, TEntity, TViewModel> mapper,
            Microsoft.Extensions.Options.IOptions<PagingOptions> defaultPagingOptions = null,
            Microsoft.Extensions.Options.IOptions<AppSettings> appSettingOptions = null, IWebHostEnvironment env = null)
        {
            _uow = uow;
            _mapper = mapper;

            if (env != null)
            {
                _env = env;
            }

            // The repository is looked up by name: for an entity type Order, the unit of work must
            // expose a property OrderService whose value implements the repository interface.
            _service = (IRepositoryAsync<TEntity, TDBContext>)typeof(TIUnitOfWork)
                .GetProperty($"{typeof(TEntity).Name}Service")?.GetValue(_uow);

            if (appSettingOptions != null)
                _appSettings = appSettingOptions.Value;

            if (defaultPagingOptions != null)  
                _defaultPagingOptions = defaultPagingOptions.Value;

            if(_appSettings != null && _env != null)
            {
                // With a virtual directory enabled, the path points to a sibling of the content
                // root: content root /app/site and name media give /app/site/../media. Otherwise
                // the web root is used.
                ContentOrWebRootPath = _appSettings?.
                    VirtualDirectory?.IsEnabled == true
                            ? Path.Combine(_env.ContentRootPath, ".." + Path.DirectorySeparatorChar + _appSettings?.
                                VirtualDirectory?.Name) : _env.WebRootPath;
            } 
            
        }

        /// <summary>
        /// This constructor sets no unit of work, environment or app settings, so
        /// ContentOrWebRootPath stays null.
        /// </summary>
        public BaseControllerAsync(
            IRepositoryAsync<TEntity, TDBContext> service,
            IProjectionMapper<string, TEntity, TViewModel> mapper,
            Microsoft.Extensions.Options.IOptions<PagingOptions> defaultPagingOptions = null)
        {
            _service = service;
            _mapper = mapper;
            if (defaultPagingOptions != null)
                _defaultPagingOptions = defaultPagingOptions.Value;
        }

        [ApiExplorerSettings(IgnoreApi = true)]
        public virtual async Task<IActionResult> IndexCustomQuery(Func<Task<IEnumerable<TEntity>>> action)
        {
            if (NotHasViewPermission()) return Unauthorized();

            if (action != null)
            {
                IEnumerable<TEntity> entities = await action();

                return View(MapToList(entities));
            }

            // Get (with ay or default service method)
            List<object> entitiesFromService = await _service.GetAsync();

            // A null result from the repository becomes an empty list, so the view always receives
            // a list.
            return View(MapToList(entitiesFromService ?? new List<object>()));
        }

        public virtual async Task<IActionResult> Index()
        {
            // validiate permission
            if (NotHasViewPermission()) return Unauthorized();

            // Get (with ay or default service method)
            List<object> entitiesFromService = await _service.GetAsync();

            return View(MapToList(entitiesFromService ?? new List<object>()));
        }

        [HttpGet("[action]")]
        public virtual async Task<IActionResult> Paged([FromQuery] PagingOptions pagingOptions)
        {
            if (NotHasViewPermission()) return Unauthorized();

            // Only missing values are filled: a query with Limit 20 and no Offset, against
            // defaults of Offset 0 and Limit 10, becomes Offset 0, Limit 20.
            pagingOptions.Offset = pagingOptions.Offset ?? _defaultPagingOptions?.Offset;
            pagingOptions.Limit = pagingOptions.Limit ?? _defaultPagingOptions?.Limit;

            PagedResult<object> model = await _service.PagedAsync(pagingOptions: pagingOptions);

            // Copies the paging fields into a new result; the items are passed through as
            // returned, not mapped to view models.
            PagedResult<object> mappedResult = MapToPagedResult(model);

            return View(mappedResult);
        }

        [HttpGet]
        public virtual async Task<IActionResult> CreateOrUpdate(string id)
        {
            // An empty id means a new record, so "create" is checked; any other id needs "edit".
            if (NotHasCreateOrEditPermission(id)) return Unauthorized();

            // TViewModel needs a public parameterless constructor, or this call throws.
            var vm = Activator.CreateInstance<TViewModel>();

            if (!string.IsNullOrEmpty(id))
            {
                TEntity entity = await _service.GetByIdAsync(id);

                // An id that matches no record shows the blank form rather than a not-found
                // result.
                vm = entity != null ? _mapper.ToModel(entity) : vm;
            }

            return View(vm);
        }

        [HttpPost]
        public virtual async Task<IActionResult> CreateOrUpdate(string id, TViewModel vm)
        {
            // Invalid input skips every write and redisplays the submitted form.
            if (ModelState.IsValid)
            {
                try
                {
                    // The same mapped entity is used for both paths; an empty id selects create,
                    // anything else update.
                    var m = _mapper.ToEntity(vm);

                    if (string.IsNullOrEmpty(id))
                    {
                        if (!User.HasPermission(typeof(TEntity).Name, "create"))
                        {
                            TempData.SetError($"Unauthorized: You can not create this resource.");
                            return View(vm);
                        }

                        // try create audit info ( fields MUST BE EXISTS )
                        SetPropertyValueIfExists(m, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
                        // The date is a DateTimeOffset, so a CreatedDate property must accept that
                        // type or SetValue throws.
                        SetPropertyValueIfExists(m, "CreatedDate", TimeProvider.System.GetUtcNow());

                        await _service.CreateAsync(m);

                        TempData.SetMSG("Successfully Created");

                        return RedirectToAction("Index");
                    }

                    if (!User.HasPermission(typeof(TEntity).Name, "edit"))
                    {
                        TempData.SetError($"Unauthorized: You can not update this resource.");
                        return View(vm);
                    }

                    // The stored record is read both to return 404 for an unknown id and to carry
                    // its creation audit values over.
                    var entity = await _service.GetByIdAsync(id);
                    if (entity == null) return NotFound(id);

                    // The form carries no creation audit info: the stored record's is kept.
                    SetPropertyValueIfExists(m, "CreatedBy", typeof(TEntity).GetProperty("CreatedBy")?.GetValue(entity));
                    SetPropertyValueIfExists(m, "CreatedDate", typeof(TEntity).GetProperty("CreatedDate")?.GetValue(entity));
                    // The mapped form entity, not the loaded one, is what gets updated, so every
                    // property comes from the form apart from the copied audit fields.
                    entity = m;

                    // try update audit info ( fields MUST BE EXISTS )
                    SetPropertyValueIfExists(entity, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
                    SetPropertyValueIfExists(entity, "UpdatedDate", TimeProvider.System.GetUtcNow());

                    await _service.UpdateAsync(entity);

                    TempData.SetMSG("Successfully Updated");

                    return RedirectToAction("Index");
                }
                catch (Exception e)
                {
                    // The message is stored for a later request and the exception is rethrown, so
                    // the caller still sees the failure.
                    TempData.SetError(e.Message);
                    throw;
                }
            }

            return View(vm);
        }

        [HttpPost]
        public virtual async Task<IActionResult> Delete(string id)
        {
            try
            {
                // Returns plain status codes rather than views, and any exception from the delete
                // becomes a 500 with no rethrow.
                if (string.IsNullOrEmpty(id))
                    return new BadRequestObjectResult("id can not be null");

                if (!User.HasPermission(typeof(TEntity).Name, "delete"))
                {
                    TempData.SetError($"Unauthorized: You can not delete this resource.");
                    return new StatusCodeResult(StatusCodes.Status401Unauthorized);
                }

                // Soft delete: the repository marks the record rather than removing it.
                await _service.SoftDeleteAsync(id);

                return new StatusCodeResult(StatusCodes.Status200OK);
            }
            catch (Exception)
            {
                return new StatusCodeResult(StatusCodes.Status500InternalServerError);
            }
        }

        /// <summary>
        /// Permission names are the entity type name plus an action word: "view", "create", "edit"
        /// or "delete".
        /// </summary>
        protected internal Boolean NotHasViewPermission() =>
            !User.HasPermission(typeof(TEntity).Name, "view");

        protected internal bool NotHasCreateOrEditPermission(string id) =>
            (string.IsNullOrEmpty(id) && !User.HasPermission(typeof(TEntity).Name, "create")) ||
            (!string.IsNullOrEmpty(id) && !User.HasPermission(typeof(TEntity).Name, "edit"));

        protected internal PagedResult<object> MapToPagedResult(PagedResult<object> model) => new()
        {
            Items = model.Items,
            Limit = model.Limit,
            Offset = model.Offset,
            ItemsCount = model.ItemsCount,
            TotalItemsCount = model.TotalItemsCount,
        };

        
        protected internal IEnumerable<TEntity> MapToIEnumerable(IEnumerable<TEntity> model) => model;
        protected internal IEnumerable<Object> MapToIEnumerable(IEnumerable<Object> model) => model;


        /// <summary>
        /// Overloads keep entity lists and untyped lists separate; both simply materialise the
        /// sequence.
        /// </summary>
        protected internal List<TEntity> MapToList(IEnumerable<TEntity> model) => model.ToList();
        protected internal List<Object> MapToList(IEnumerable<Object> model) => model.ToList();


        protected internal TViewModel MapToViewModel(TEntity model)
        {
            // A null entity gives default(TViewModel) without calling the mapper.
            if (model == null) return default;


            return _mapper.ToModel(model);
        }

        /// <summary>
        /// Untyped values, such as repository results, are returned unchanged.
        /// </summary>
        protected internal object MapToViewModel(Object model)
        {
            return model;
        }

        /// <summary>
        /// Applies the same create-or-update audit rule as the POST action, keyed on whether the id
        /// is empty, without any permission check; it changes and returns the same instance.
        /// </summary>
        protected internal TEntity SetAuditInfo(string? id, TEntity m)
        {
            if (string.IsNullOrEmpty(id))
            {
                // try crate audit info ( fields MUST BE EXISTS )
                SetPropertyValueIfExists(m, "CreatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
                SetPropertyValueIfExists(m, "CreatedDate", TimeProvider.System.GetUtcNow());
            }
            else
            {
                // try update audit info ( fields MUST BE EXISTS )
                SetPropertyValueIfExists(m, "UpdatedBy", HttpContext?.User?.Identity?.GetUserId() ?? "System");
                SetPropertyValueIfExists(m, "UpdatedDate", TimeProvider.System.GetUtcNow());
            }
            return m;
        }
        protected internal void SetPropertyValueIfExists<T>(T m, string propertyName, Object? value)
        {
            // Looks up the property on the static type T, not the runtime type; a missing property
            // makes this a no-op, and a null value is written as null.
            typeof(T).GetProperty(propertyName)?.SetValue(m, value);
        }

    }
}
