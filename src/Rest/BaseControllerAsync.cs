/*
 * Gives API controllers shared plumbing: the constructor stores the unit of work and mapper, plus
 * optional environment, app settings and paging defaults, and derives a root folder for saved
 * media. Reflection helpers read or write a model property by name. Two request checks tell
 * whether the body is form data and whether it carries at least one uploaded file.
 */
using System;
using System.Security.Claims;
using AutoMapper;

using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;

using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting;

using RalraTra.Common.Paging;
using RalraTra.Common.AppConfigurations;
using System.Reflection;
using System.IO;


namespace RalraTra.Web.Rest
{
    public abstract class BaseControllerAsync<DBContextType, IUnitOfWorkType> : ControllerBase
    {
        protected readonly IUnitOfWorkType _uow;
        protected readonly IMapper _mapper;
        /// <summary>
        /// Stays null when no environment is injected, which also leaves ContentOrWebRootPath
        /// unset.
        /// </summary>
        protected readonly IWebHostEnvironment? _env;
        protected readonly PagingOptions _defaultPagingOptions;
        protected readonly AppSettings _appSettings;

        /// <summary>
        /// Plain get/set holder; the constructor never assigns it.
        /// </summary>
        MediaSaveOptions _mediaSaveOptions;
        public MediaSaveOptions MediaSaveOptions
        {
            get
            {
                return _mediaSaveOptions;
            }
            set
            {
                _mediaSaveOptions = value;
            }
        }

        protected string? ContentOrWebRootPath { get; private set; }
        #region 'ctor'
        /// <summary>
        /// Every dependency after the mapper is optional, so derived controllers can pass only what
        /// they need.
        /// </summary>
        public BaseControllerAsync(
            IUnitOfWorkType uow,
            IMapper mapper,
            IOptions<PagingOptions>? defaultPagingOptions = null,
            IOptions<AppSettings>? appSettingOptions = null,
            IWebHostEnvironment? env = null)
        {
            _uow = uow;
            _mapper = mapper;

            if (env != null)
            {
                _env = env;
            }

            if (appSettingOptions != null)
            {
                _appSettings = appSettingOptions.Value;
            }


            if (defaultPagingOptions != null)
            {
                _defaultPagingOptions = defaultPagingOptions.Value;
            }

            // With a virtual directory enabled, ContentRootPath "/app/site" and Name "media" give
            // "/app/site/../media", a sibling folder of the content root; otherwise the web root
            // is used.
            if (_appSettings != null && _env != null)
            {
                //if virtual directory is enabled, then we'll use the those directories as the web root
                ContentOrWebRootPath = (_appSettings.VirtualDirectory?.IsEnabled ?? false) ? Path.Combine(_env.ContentRootPath, ".." + Path.DirectorySeparatorChar + _appSettings.VirtualDirectory?.Name) : _env.WebRootPath;
            }
        }
        #endregion

        #region  'Protected'
        /// <summary>
        /// Looks up a public property on the static type T, not the runtime type, by case-sensitive
        /// name; a missing property is silently ignored, but a value of the wrong type makes
        /// SetValue throw.
        /// </summary>
        protected internal void SetPropertyValueIfExists<T>(T m, string propertyName, Object value)
        {
            if (typeof(T).GetProperty(propertyName) != null)
            {
                typeof(T).GetProperty(propertyName)?.SetValue(m, value);
            }
        }

        /// <summary>
        /// Yields default both when the property is absent and when its value is null or not a
        /// TResult.
        /// </summary>
        protected internal TResult? GetPropertyValueIfExists<T, TResult>(T m, string propertyName)
        {
            PropertyInfo? prop = typeof(T).GetProperty(propertyName);

            if (prop != null)
            {
                object? value = prop.GetValue(m);

                if (value is TResult result)
                {
                    return result;
                }
                else
                {
                    return default;
                }

            }
            return default;
        }


        protected bool IsSupportedContentType
        {
            get
            {
                // A prefix match, so a header such as "multipart/form-data; boundary=x" still
                // counts.
                return (
                    !String.IsNullOrEmpty(HttpContext?.Request?.ContentType) &&
                    (HttpContext.Request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ||
                    HttpContext.Request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                    );
            }
        }

        protected bool HasValidFileUpload
        {
            get
            {
                HttpRequest? request = HttpContext?.Request;
                if (request != null && request.HasFormContentType)
                {
                    if (request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ||
                        request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
                    {

                        // Reading Form parses the request body; a null Files collection compares
                        // as false.
                        return (request.Form?.Files?.Count > 0);
                    }
                }

                return false;
            }
        }
        #endregion


    }

}
