using Microsoft.Extensions.DependencyInjection;
using xCommons.Extensions;
using xExceptions.Constants;
using xModels.Base;
using xModels.Interfaces;

namespace xModels.Extensions
{
    public static class DIExtensions
    {
        /// <summary>
        /// The passed instance is what TType resolves to, with the given lifetime (singleton by
        /// default).
        /// </summary>
        public static void AddXStore<TImplementation, TType, TStoreItemDto, TKey>(this IServiceCollection services, TImplementation store, ServiceLifetime lifeTime = ServiceLifetime.Singleton) where TImplementation : TType where TType : IXBaseStore<TStoreItemDto, TKey> where TStoreItemDto : XBaseStorableDto<TKey>
        {
            if (store.IsNull())
            {
                throw XException.InvalidArgs.ToException();
            }

            services.Add(new ServiceDescriptor(typeof(TType), _ => store, lifeTime));
        }



    }
}
