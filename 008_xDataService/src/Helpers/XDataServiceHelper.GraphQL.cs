#region NameSpaces

using GraphQL;
using GraphQL.Types;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using xCommons.Extensions;
using xDataService.Extensions;
using xDataService.GraphQL;
using xDataService.Interfaces;
using xDataService.Models;
using xModels.Base;

#endregion

namespace xDataService.Helpers
 {

  public static partial class XDataServiceHelper
   {

    /// <summary>
    /// Registers what UseXGraphQL serves for one entity: its graph types, query and type helper
    /// with the given lifetime, TGraphSchema (singleton only when the lifetime is, else scoped,
    /// since the query holds the repository) and GraphQL's server services with System.Text.Json.
    /// A descriptor without graph support registers nothing; types already registered, as when
    /// several entities share one schema, are not added again.
    /// </summary>
    public static void AddXGraphQL< TEntity, TKey, TGraph, TGraphKey, TGraphQuery, TGraphTypeHelperService, TGraphTypeHelperImplementation, TGraphSchema >( IServiceCollection                     source,
                                                                                                                                                            XRepositoryDescriptor< TEntity, TKey > repositoryDescriptor,
                                                                                                                                                            ServiceLifetime                        lifetime = ServiceLifetime.Scoped )
     where TEntity : XBaseEntity< TKey >
     where TGraph : XBaseGraphObjectType< TEntity, TKey >
     where TGraphKey : IGraphType
     where TGraphQuery : XBaseGraphQLQuery< TEntity, TKey, TGraph, TGraphKey >
     where TGraphTypeHelperService : IXBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphTypeHelperImplementation : XBaseGraphQLTypeHelper< TEntity, TKey >
     where TGraphSchema : Schema
     {
      var cnd = !source.IsNull() && repositoryDescriptor.HasGraphSupport();
      if ( !cnd )
       return;

      source.TryAdd( new ServiceDescriptor( typeof( TGraphTypeHelperService ), typeof( TGraphTypeHelperImplementation ), lifetime ) );
      foreach ( var graphType in new[] { typeof( TGraph ), typeof( TGraphKey ), typeof( TGraphQuery ), typeof( XGraphQueryResult< TEntity, TGraph > ), typeof( XGraphQueryType ),
                                         typeof( XBaseGraphQLEventType< TEntity, TKey, TGraph > ), typeof( XBaseGraphQLManyEventType< TEntity, TKey, TGraph > ) } )
       source.TryAdd( new ServiceDescriptor( graphType, graphType, lifetime ) );

      var schemaLifetime = lifetime == ServiceLifetime.Singleton ? global::GraphQL.DI.ServiceLifetime.Singleton : global::GraphQL.DI.ServiceLifetime.Scoped;
      source.AddGraphQL( builder => builder.AddSchema< TGraphSchema >( schemaLifetime )
                                           .AddSystemTextJson() );
     }
   }
 }
