using AutoMapper;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Options;
using RalraTra.Common.AppConfigurations;
using RalraTra.Common.Mapper;
using RalraTra.Common.Paging;
using RalraTra.Web.Rest;
using RalraTra.Web.S3Storage.Interface;
using Mvc = RalraTra.Web.MVC;
using Rest = RalraTra.Web.Rest;
using Keyed = RalraTra.Web.Rest.Controllers;
using Net6 = RalraTra.Web.Rest.Controllers.Net6;
using Net8 = RalraTra.Web.Rest.Controllers.Net8;
using V2 = RalraTra.Web.Rest.V2;

namespace Catalog;

internal static class Media
{
    public static MediaSaveOptions Image => new() { FolderPath = "uploads", PropertyName = nameof(Product.ImageUrl) };
    public static MediaSaveOptions Images => new() { FolderPath = "uploads", PropertyName = nameof(Product.Images), HasImageCollection = true };
    public static MediaSaveOptions Logo => new() { FolderPath = "uploads", PropertyName = nameof(Supplier.LogoUrl) };
}

// 1: MVC views at /Products/...
public class ProductsController(EntityUnitOfWork uow, IProjectionMapper<string, Product, ProductModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Mvc.BaseControllerAsync<Product, ProductModel, CatalogContext, EntityUnitOfWork>(uow, mapper, paging, settings, env);

// 2
[Route("api/crud/products")]
public class CrudProductsController(ModelUnitOfWork uow, IMapper mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Rest.BaseCrudControllerAsync<Product, ProductModel, CatalogContext, ModelUnitOfWork>(uow, mapper, paging, settings, env, Media.Images);

// 3
[Route("api/read/products")]
public class ReadProductsController(ModelUnitOfWork uow, IMapper mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Rest.BaseReadOperationsControllerAsync<Product, ProductModel, CatalogContext, ModelUnitOfWork>(uow, mapper, paging, settings, env);

// 4
[Route("api/write/products")]
public class WriteProductsController(ModelUnitOfWork uow, IMapper mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Rest.BaseWriteOperationsControllerAsync<Product, ProductModel, CatalogContext, ModelUnitOfWork>(uow, mapper, paging, settings, env, Media.Image);

// 5
[Route("api/keyed/suppliers")]
public class KeyedSuppliersController(KeyedUnitOfWork uow, IProjectionMapper<Guid, Supplier, SupplierModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env, IS3StorageService s3)
    : Keyed.BaseCrudControllerAsync<Guid, Supplier, SupplierModel, CatalogContext, KeyedUnitOfWork>(uow, mapper, paging, settings, env, Media.Logo, s3);

// 6
[Route("api/keyed-read/suppliers")]
public class KeyedReadSuppliersController(KeyedUnitOfWork uow, IProjectionMapper<Guid, Supplier, SupplierModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Keyed.BaseReadOperationsControllerAsync<Guid, Supplier, SupplierModel, CatalogContext, KeyedUnitOfWork>(uow, mapper, paging, settings, env);

// 7
[Route("api/net6/products")]
public class Net6ProductsController(EntityUnitOfWork uow, IProjectionMapper<string, Product, ProductModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Net6.BaseControllerAsync<Product, ProductModel, CatalogContext, EntityUnitOfWork>(uow, mapper, paging, settings, env);

// 8
[Route("api/net8/products")]
public class Net8ProductsController(ModelUnitOfWork uow, IProjectionMapper<string, Product, ProductModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env, IS3StorageService s3)
    : Net8.BaseCrudControllerAsync<Product, ProductModel, CatalogContext, ModelUnitOfWork>(uow, mapper, paging, settings, env, Media.Image, s3);

// 9
[Route("api/net8-read/suppliers")]
public class Net8ReadSuppliersController(ModelUnitOfWork uow, IProjectionMapper<string, Supplier, SupplierModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : Net8.BaseReadOperationsControllerAsync<Supplier, SupplierModel, CatalogContext, ModelUnitOfWork>(uow, mapper, paging, settings, env);

// 10
[Route("api/net8-keyed/suppliers")]
public class Net8KeyedSuppliersController(KeyedUnitOfWork uow, IProjectionMapper<string, Supplier, SupplierModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env, IS3StorageService s3)
    : Net8.BaseWriteOperationsControllerAsync<Guid, Supplier, SupplierModel, CatalogContext, KeyedUnitOfWork>(uow, mapper, paging, settings, env, Media.Logo, s3);

// 11
[Route("api/net8-write/products")]
public class Net8WriteProductsController(ModelUnitOfWork uow, IProjectionMapper<string, Product, ProductModel> mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env, IS3StorageService s3)
    : Net8.BaseWriteOperationsControllerAsync<Product, ProductModel, CatalogContext, ModelUnitOfWork>(uow, mapper, paging, settings, env, Media.Image, s3);

// 12
[Route("api/v2/products")]
public class V2ProductsController(EntityUnitOfWork uow, IMapper mapper, IOptions<PagingOptions> paging, IOptions<AppSettings> settings, IWebHostEnvironment env)
    : V2.BaseControllerAsync<Product, ProductModel, CatalogContext, EntityUnitOfWork>(uow, mapper, paging, settings, env);
