/*
 * Chooses the read preference for an operation in this order: the explicit one, then the active
 * transaction's, then the given default, then Primary.
 */
using MongoDB.Driver;
using MongoDB.Driver.Core.Bindings;

namespace xDataService.Mongo
{
    public static class XMongoReadPreferenceResolver
    {
        public static ReadPreference GetEffectiveReadPreference(
            IClientSessionHandle session,
            ReadPreference explicitReadPreference,
            ReadPreference defaultReadPreference)
        {
            if(explicitReadPreference != null)
            {
                return explicitReadPreference;
            }

            // A session adds a preference only when it is inside a transaction and its transaction
            // options carry a read preference.
            if(session.IsInTransaction)
            {
                var transactionReadPreference =
                    ((ICoreSession)session.WrappedCoreSession).CurrentTransaction.TransactionOptions.ReadPreference;
                if(transactionReadPreference != null)
                {
                    return transactionReadPreference;
                }
            }

            // With no explicit preference, no transaction value and a null default, reads go to
            // Primary.
            return defaultReadPreference ?? ReadPreference.Primary;
        }
    }
}
