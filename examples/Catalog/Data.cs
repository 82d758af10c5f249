using Microsoft.EntityFrameworkCore;
using RalraTra.Primitives.Types.Interfaces;

namespace Catalog;

public class Product : IEntity, ISoftDeletable, IAuditable
{
    public string Id { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
    public string ImageUrl { get; set; }
    public List<string> Images { get; set; } = [];
    public bool IsDeleted { get; set; }
    public string CreatedBy { get; set; }
    public string UpdatedBy { get; set; }
    public DateTimeOffset? CreatedDate { get; set; }
    public DateTimeOffset? UpdatedDate { get; set; }
}

public class Supplier : IEntity<Guid>, ISoftDeletable
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string LogoUrl { get; set; }
    public bool IsDeleted { get; set; }
}

public class ProductModel : IAuditable
{
    public string Id { get; set; }
    public string Name { get; set; }
    public decimal Price { get; set; }
    public string ImageUrl { get; set; }
    public List<string> Images { get; set; } = [];
    public string CreatedBy { get; set; }
    public string UpdatedBy { get; set; }
}

public class SupplierModel
{
    public Guid Id { get; set; }
    public string Name { get; set; }
    public string LogoUrl { get; set; }
}

public class CatalogContext(DbContextOptions<CatalogContext> options) : DbContext(options)
{
    public DbSet<Product> Products => Set<Product>();
    public DbSet<Supplier> Suppliers => Set<Supplier>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // A product posted without an id gets a generated one.
        modelBuilder.Entity<Product>().Property(p => p.Id).ValueGeneratedOnAdd();
    }
}
