using AutoMapper;
using RalraTra.Common.Mapper;

namespace Catalog;

/// <summary>For the controllers that take AutoMapper's IMapper.</summary>
public class CatalogProfile : Profile
{
    public CatalogProfile()
    {
        CreateMap<Product, ProductModel>().ReverseMap();
        CreateMap<Supplier, SupplierModel>().ReverseMap();
    }
}

public class ProductMapper : IProjectionMapper<string, Product, ProductModel>
{
    public ProductModel ToModel(Product entity) => new()
    {
        Id = entity.Id, Name = entity.Name, Price = entity.Price, ImageUrl = entity.ImageUrl, Images = entity.Images,
        CreatedBy = entity.CreatedBy, UpdatedBy = entity.UpdatedBy
    };

    public Product ToEntity(ProductModel model) => new()
    {
        Id = model.Id, Name = model.Name, Price = model.Price, ImageUrl = model.ImageUrl, Images = model.Images,
        CreatedBy = model.CreatedBy, UpdatedBy = model.UpdatedBy
    };
}

public class SupplierMapper : IProjectionMapper<Guid, Supplier, SupplierModel>, IProjectionMapper<string, Supplier, SupplierModel>
{
    public SupplierModel ToModel(Supplier entity) => new() { Id = entity.Id, Name = entity.Name, LogoUrl = entity.LogoUrl };

    public Supplier ToEntity(SupplierModel model) => new() { Id = model.Id, Name = model.Name, LogoUrl = model.LogoUrl };
}
