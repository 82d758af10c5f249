using AutoMapper;
using RalraTra.EntityFramework.Repository;
using RalraTra.EntityFramework.Repository.Interfaces;
using Net6 = RalraTra.EntityFramework.Repository.Net6;
using Net8 = RalraTra.EntityFramework.Repository.Net8.Interfaces;
using V2 = RalraTra.EntityFramework.Repository.V2.Interfaces;

namespace Catalog;

/// <summary>Repositories that take and answer entities (the MVC, Net6 and V2 controllers).</summary>
public class EntityUnitOfWork(CatalogContext context) : RalraTra.EntityFramework.Interfaces.V2.IUnitOfWork<CatalogContext>
{
    public V2.IRepositoryAsync<Product, CatalogContext> ProductService { get; } = new Net6.RepositoryAsync<Product, CatalogContext>(context);
}

/// <summary>Repositories keyed by a string id that answer models (the Rest and Net8 controllers).</summary>
public class ModelUnitOfWork(CatalogContext context, IMapper mapper, SupplierMapper supplierMapper) : IUnitOfWork<CatalogContext>, IUnitOfWorkSetup<CatalogContext>
{
    public Net8.IRepositoryAsync<Product, ProductModel, CatalogContext> ProductService { get; } = new RepositoryAsync<Product, ProductModel, CatalogContext>(context, mapper.Map<ProductModel>);
    public Net8.IRepositoryAsync<Supplier, SupplierModel, CatalogContext> SupplierService { get; } = new RepositoryAsync<Supplier, SupplierModel, CatalogContext>(context, supplierMapper.ToModel);
}

/// <summary>Repositories keyed by the entity's own id type (the keyed controllers).</summary>
public class KeyedUnitOfWork(CatalogContext context, SupplierMapper supplierMapper) : IUnitOfWork<CatalogContext>
{
    public IRepositoryAsync<Guid, Supplier, SupplierModel, CatalogContext> SupplierService { get; } = new RepositoryAsync<Guid, Supplier, SupplierModel, CatalogContext>(context, supplierMapper.ToModel);
}
