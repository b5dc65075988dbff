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
        /// The passed instance is only null-checked. The descriptor maps TType to TImplementation,
        /// so the container constructs its own instances, as singletons by default.
        /// </summary>
        public static void AddXStore<TImplementation, TType, TStoreItemDto, TKey>(this IServiceCollection services, TImplementation store, ServiceLifetime lifeTime = ServiceLifetime.Singleton) where TImplementation : TType where TType : IXBaseStore<TStoreItemDto, TKey> where TStoreItemDto : XBaseStorableDto<TKey>
        {
            if (store.IsNull())
            {
                throw XException.NullReference.ToException();
            }

            services.Add(new ServiceDescriptor(typeof(TType), typeof(TImplementation), lifeTime));
        }



    }
}
