/*
 * Declares the Product entity of the example and the types through which xDataService stores,
 * seeds and queries it: an EF context, a repository with its events, a seeder, a GraphQL object
 * type, query, type helper and schema, and a DTO whose service maps it with an AutoMapper profile.
 * MainDb gathers these types into one repository descriptor for database "Main", which Program.cs
 * hands to the xDataService setup. The name "Main" is given alike by ShopContext, ProductSeeder
 * and MainDb.
 */
using AutoMapper;
using GraphQL.Types;
using Microsoft.EntityFrameworkCore;
using xDataService.Configuration;
using xDataService.Db;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Models;
using xDataService.Providers;
using xModels.Base;

namespace xDataServiceExample
{
    public class Product : XBaseEntity<int>
    {
        public string Name { get; set; }
    }

    public class ProductDto : XBaseEntityDto<int>
    {
        public string Name { get; set; }
        /// <summary>
        /// Product has no Label, so its value comes from the map in ProductProfile.
        /// </summary>
        public string Label { get; set; }
    }

    /// <summary>
    /// Given to the DTO service; its map of Product to ProductDto takes the place of the
    /// service's own and also fills Label.
    /// </summary>
    public class ProductProfile : Profile
    {
        /// <summary>
        /// AutoMapper fills Name by matching property names, and Label is built from the source's
        /// Id and Name, so an item with Id 7 and Name "Pen" gets "#7 Pen".
        /// </summary>
        public ProductProfile() => CreateMap<Product, ProductDto>().ForMember(d => d.Label, o => o.MapFrom(s => $"#{s.Id} {s.Name}"));
    }

    public class ProductService : XBaseRepositoryService<Product, ProductDto, int>
    {
        /// <summary>
        /// A new ProductProfile is created each time the container builds this service.
        /// </summary>
        public ProductService(IXBaseRepository<Product, int> repository) : base(repository, new[] { new ProductProfile() }) { }
    }

    public class ShopContext : XDbContext
    {
        public ShopContext(DbContextOptions<ShopContext> options, XDataServiceConfiguration config, XEntityRegisterarHandlerService handlers)
            : base("Main", options, config, handlers) { }

        /// <summary>
        /// Adds Product to the EF model of this context; EF conventions set its key and columns.
        /// </summary>
        public override void OnXModelCreating(ModelBuilder modelBuilder) => modelBuilder.Entity<Product>();

        public override void OnXConfiguring(DbContextOptionsBuilder optionsBuilder) { }
    }

    public class ProductRepository : XBaseEFRepository<Product, int, ShopContext>
    {
        public ProductRepository(IXUnitOfWorks<ShopContext> unitOfWorks, XDataServiceConfiguration configuration, IXKeyGenerator<Product, int> keyGenerator, IXBaseRepositoryEvents<Product> events)
            : base(unitOfWorks, configuration, keyGenerator, events) { }
    }

    /// <summary>
    /// Seeds the "Product" items of database "Main".
    /// </summary>
    public class ProductSeeder : XBaseDbSeeder<Product, int>
    {
        /// <summary>
        /// nameof(Product) gives the string "Product" and follows any rename of the class.
        /// </summary>
        public ProductSeeder(IXBaseRepository<Product, int> repository, XDataServiceConfiguration configuration)
            : base(nameof(Product), "Main", repository, configuration) { }
    }

    public class ProductEvents : XBaseRepositoryEvents<Product> { }

    public class ProductGraph : XBaseGraphObjectType<Product, int>
    {
        /// <summary>
        /// Adds a Name field whose graph type GraphQL.NET infers from the string property.
        /// </summary>
        public ProductGraph() => Field(x => x.Name);
    }

    public class ProductTypeHelper : XBaseGraphQLTypeHelper<Product, int>
    {
        public ProductTypeHelper(XDataServiceConfiguration configuration) : base(configuration) { }
        /// <summary>
        /// Names the collection field in the query; Program.cs's comment places the GraphQL
        /// endpoint under this name.
        /// </summary>
        public override string GetInQueryCollectionName() => "products";
        public override string GetInQuerySingleName() => "product";
        /// <summary>
        /// nameof keeps the search property in step with a rename of Product.Name; the value
        /// returned is the string "Name".
        /// </summary>
        public override string GetGraphQLFindSearchProperty() => nameof(Product.Name);
    }

    /// <summary>
    /// IntGraphType is GraphQL.NET's scalar for the int key that Product takes from
    /// XBaseEntity&lt;int&gt;.
    /// </summary>
    public class ProductQuery : XBaseGraphQLQuery<Product, int, ProductGraph, IntGraphType>
    {
        public ProductQuery(XDataServiceConfiguration configuration, IXBaseRepository<Product, int> repository, IXBaseGraphQLTypeHelper<Product, int> helper)
            : base(configuration, repository, helper) { }
    }

    public class ProductSchema : Schema
    {
        /// <summary>
        /// GetRequiredService throws InvalidOperationException when ProductQuery is not registered,
        /// so the query type has to be in the container before this schema is built.
        /// </summary>
        public ProductSchema(IServiceProvider services) : base(services) => Query = services.GetRequiredService<ProductQuery>();
    }

    public class MainDb : XDatabaseDescriptor<ShopContext>
    {
        /// <summary>
        /// Lists the types for the Product repository in a fixed generic order, most as a service
        /// interface followed by the class given for it: key generator, events, graph and key graph
        /// types, query, type helper, schema, repository, context and seeder.
        /// </summary>
        public MainDb() : base("Main", new List<XRepositoryDescriptor>
        {
            new XEFRepositoryDescriptor<Product, int, IXKeyGenerator<Product, int>, XIntKeyGenerator<Product>, IXBaseRepositoryEvents<Product>, ProductEvents,
                ProductGraph, IntGraphType, ProductQuery, IXBaseGraphQLTypeHelper<Product, int>, ProductTypeHelper, ProductSchema,
                IXBaseRepository<Product, int>, ProductRepository, ShopContext, IXBaseDbSeeder<Product, int>, ProductSeeder>()
        }) { }
    }
}
