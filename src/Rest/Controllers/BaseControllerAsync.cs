/*
 * Abstract base for API controllers that keeps a unit of work plus optional paging options, app
 * settings and hosting environment, all taken from the constructor. Only when both settings and
 * environment are given does it derive a media root path and, if the settings enable S3 storage,
 * an S3 options object. Without either, both stay null. Reflection helpers let derived controllers
 * read or write a model property by name. Two request checks report whether the current request
 * carries a form body and whether that body holds at least one uploaded file.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Paging;
using System;
using System.IO;
namespace RalraTra.Web.Rest.Controllers
{
    public abstract class BaseControllerAsync<DBContextType, IUnitOfWorkType> : ControllerBase
    {
        #region Global Immutable Properties

        /// <summary>
        /// Assigned unconditionally; the other readonly fields keep their default values when their
        /// optional constructor argument is null.
        /// </summary>
        protected readonly IUnitOfWorkType _uow;
        protected readonly IWebHostEnvironment _env;
        protected readonly PagingOptions _defaultPagingOptions;
        protected readonly AppSettings? _appSettings;

        #endregion

        #region Global Mutable Properties

        /// <summary>
        /// The constructor never assigns this; it is only set through the public MediaSaveOptions
        /// property.
        /// </summary>
        private MediaSaveOptions _mediaSaveOptions;
        private S3BucketOptions? _s3BucketOptions;

        public MediaSaveOptions MediaSaveOptions { get => _mediaSaveOptions; set => _mediaSaveOptions = value; }
        public S3BucketOptions? S3BucketOptions { get => _s3BucketOptions; set => _s3BucketOptions = value; }
        /// <summary>
        /// Null unless both app settings and the hosting environment were passed to the
        /// constructor, which is the only place it is set.
        /// </summary>
        protected string? ContentOrWebRootPath { get; private set; }

        #endregion

        /// <summary>
        /// Implements base constructor
        /// </summary>
        /// <param name="uow"></param> Data EF Provider instance
        /// <param name="defaultPagingOptions"></param>
        /// <param name="appSettingOptions"></param>
        /// <param name="env"></param> Hosting Environment (if available)
        public BaseControllerAsync(IUnitOfWorkType uow,
            IOptions<PagingOptions>? defaultPagingOptions = null,
            IOptions<AppSettings>? appSettingOptions = null,
            IWebHostEnvironment? env = null
        )
        {
            _uow = uow;

            // When no environment is given, _env stays null, and the path and S3 setup below is
            // skipped even if settings are present.
            if (env != null) _env = env;
            
            if (appSettingOptions != null) _appSettings = appSettingOptions.Value;
            if (defaultPagingOptions != null) _defaultPagingOptions = defaultPagingOptions.Value;
            
            if(_appSettings != null && _env != null)
            {
                // With a virtual directory enabled, the path is a sibling of the content root, for
                // example "../media" next to the app; otherwise it is the web root.
                ContentOrWebRootPath = _appSettings.VirtualDirectory?.IsEnabled ?? false ?
                    Path.Combine(_env.ContentRootPath, ".." + Path.DirectorySeparatorChar + _appSettings.VirtualDirectory?.Name) :
                    _env.WebRootPath;  

                // The S3 options are built only when the settings enable S3. Each missing value
                // falls back to an empty string, and IsEnabled is copied, so it is true here.
                if (_appSettings.S3Storage?.IsEnabled ?? false)
                { 
                    S3BucketOptions = new()
                    {
                        AccessKey = _appSettings.S3Storage?.AccessKey ?? string.Empty,
                        SecretKey = _appSettings.S3Storage?.SecretKey ?? string.Empty,
                        ServiceHost = _appSettings.S3Storage?.ServiceHost ?? string.Empty,
                        Region = _appSettings.S3Storage?.Region ?? string.Empty,
                        Bucket = _appSettings.S3Storage?.Bucket ?? string.Empty,
                        IsEnabled = _appSettings.S3Storage?.IsEnabled ?? false
                    };
                }    
            }
        }

        #region Utilities

        // ** Sets entity property by name for any entity/model class, if the property exists
        protected internal void SetPropertyValueIfExists<T>(T model, string propertyName, dynamic value)
        {
            // Looks the property up on the static type T, not on model's runtime type, matching a
            // public property by case-sensitive name. SetValue does no conversion, so a value of
            // the wrong type, such as 5 for a string property, throws.
            if (typeof(T).GetProperty(propertyName) != null)
                typeof(T).GetProperty(propertyName)?.SetValue(model, value);
        }
        // Gets entity property value if exists, and convert to an expected specific type default value if otherwise
        protected internal TResult? GetPropertyValueIfExists<T, TResult>(T model, string propertyName)
        {
            // Same lookup as above, so a property declared only on a subclass of T is not found
            // and the default is returned.
            var prop = typeof(T).GetProperty(propertyName);
            if (prop != null)
            {
                var propVal = prop.GetValue(model);
                // The value is returned only if it already is a TResult; reading a boxed int as
                // long, or a null value, yields default.
                return propVal is TResult result ? result : default;
            }
            return default;
        }
        #endregion

        /// <summary>
        /// False when there is no HttpContext or content type. The prefix match lets parameters
        /// such as a multipart boundary follow the media type.
        /// </summary>
        protected bool IsSupportedContentType =>
            !string.IsNullOrEmpty(HttpContext?.Request?.ContentType) &&
            (HttpContext.Request.ContentType.StartsWith("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ||
             HttpContext.Request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase));

        protected bool HasValidFileUpload
        {
            get
            {
                var request = HttpContext?.Request;
                // Reading Request.Form throws for a non-form body, so HasFormContentType is
                // checked before Form is touched.
                if (request != null && request.HasFormContentType)
                {
                    if ((request.ContentType?.StartsWith("application/x-www-form-urlencoded",
                             StringComparison.OrdinalIgnoreCase) ?? false) ||
                        (request.ContentType?.StartsWith("multipart/form-data",
                             StringComparison.OrdinalIgnoreCase) ?? false))
                    {
                        // A URL-encoded body carries no file parts, so only a multipart request
                        // with at least one file gives true; a null Files also gives false.
                        return request.Form?.Files?.Count > 0;
                    }
                }

                return false;
            }
        }
    }
}
