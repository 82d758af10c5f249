using Amazon;
using Amazon.S3;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Catalog;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.Stubs.SignIn;
using RalraTra.Web.Rest.Filters;
using RalraTra.Web.S3Storage.Implementation;
using RalraTra.Web.S3Storage.Interface;

var builder = WebApplication.CreateBuilder(args);
var services = builder.Services;

services.Configure<PagingOptions>(builder.Configuration.GetSection("Paging"));
services.Configure<AppSettings>(builder.Configuration.GetSection("AppSettings"));
services.Configure<S3BucketOptions>(builder.Configuration.GetSection("AppSettings:S3Storage"));

services.AddDbContext<CatalogContext>(options => options.UseInMemoryDatabase("Catalog"));
services.AddAutoMapper(config => config.AddProfile<CatalogProfile>());
services.AddSingleton<IProjectionMapper<string, Product, ProductModel>, ProductMapper>();
services.AddSingleton<SupplierMapper>();
services.AddSingleton<IProjectionMapper<Guid, Supplier, SupplierModel>>(sp => sp.GetRequiredService<SupplierMapper>());
services.AddSingleton<IProjectionMapper<string, Supplier, SupplierModel>>(sp => sp.GetRequiredService<SupplierMapper>());
services.AddScoped<EntityUnitOfWork>();
services.AddScoped<ModelUnitOfWork>();
services.AddScoped<KeyedUnitOfWork>();

services.AddSingleton<IAmazonS3>(sp =>
{
    var s3 = sp.GetRequiredService<IOptions<S3BucketOptions>>().Value;
    var config = new AmazonS3Config { ForcePathStyle = true, AuthenticationRegion = s3.Region };
    // With no ServiceHost (S3 disabled, no stand-in running) the client is built but never called.
    if (string.IsNullOrEmpty(s3.ServiceHost)) config.RegionEndpoint = RegionEndpoint.GetBySystemName(s3.Region);
    else config.ServiceURL = s3.ServiceHost;
    return new AmazonS3Client(s3.AccessKey, s3.SecretKey, config);
});
services.AddScoped<IS3StorageService, S3StorageService>();

services.AddAuthentication(SignInHandler.SchemeName).AddScheme<AuthenticationSchemeOptions, SignInHandler>(SignInHandler.SchemeName, null);
services.AddControllersWithViews(options =>
{
    options.Conventions.Add(new ApiFilters());
    // The library is built with nullable annotations; an empty id (create) must not count as missing.
    options.SuppressImplicitRequiredAttributeForNonNullableReferenceTypes = true;
});

var app = builder.Build();

if (app.Services.GetRequiredService<IOptions<S3BucketOptions>>().Value.IsEnabled)
{
    using var scope = app.Services.CreateScope();
    await scope.ServiceProvider.GetRequiredService<IS3StorageService>().CreateBucketIfNotExistsAsync();
}

app.UseStaticFiles();
app.UseAuthentication();
app.MapControllerRoute("default", "{controller=Products}/{action=Index}/{id?}");
app.Run();

/// <summary>The response envelope and exception filters, on the API controllers only (not on the MVC views).</summary>
internal class ApiFilters : IControllerModelConvention
{
    public void Apply(ControllerModel controller)
    {
        if (typeof(Controller).IsAssignableFrom(controller.ControllerType)) return;

        controller.Filters.Add(new TypeFilterAttribute(typeof(ApiExceptionFilter)));
        controller.Filters.Add(new TypeFilterAttribute(typeof(ApiResponseFilter)));
    }
}

public partial class Program;
