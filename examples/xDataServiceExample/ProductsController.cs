/*
 * Two controllers put Product on HTTP: one forwards to the repository and answers entities, the
 * other forwards to the DTO service and answers ProductDto with Label filled; both only pass their
 * dependencies to xDataService base classes.
 */
using xCommons.Configurations;
using xCommons.Providers;
using xDataService.Controllers;
using xDataService.Interfaces;

namespace xDataServiceExample
{
    /// <summary>
    /// The repository's CRUD at api/v1.0/Products.
    /// </summary>
    public class ProductsController : XBaseRepositoryController<Product, int>
    {
        public ProductsController(ILogger<XBaseRepositoryController<Product, int>> logger, XAppConfiguration appConfiguration, XValidationProvider validationProvider, IXBaseRepository<Product, int> repository)
            : base(logger, appConfiguration, validationProvider, repository) { }
    }

    /// <summary>
    /// The DTO service's CRUD at api/v1.0/ProductDtos.
    /// </summary>
    public class ProductDtosController : XBaseServiceController<Product, ProductDto, int>
    {
        /// <summary>
        /// The service is the ProductService that Program.cs registers for this interface.
        /// </summary>
        public ProductDtosController(ILogger<XBaseServiceController<Product, ProductDto, int>> logger, XAppConfiguration appConfiguration, XValidationProvider validationProvider, IXBaseRepositoryService<Product, ProductDto, int> service)
            : base(logger, appConfiguration, validationProvider, service) { }
    }
}
