/*
 * Builds a GraphQL subscription type for one entity by exposing the repository's add, update and
 * remove notifications, each in a single-entity and a many-entity form. Each field pairs a stream
 * resolver, which hands the matching observable from the event provider to GraphQL, with a field
 * resolver that reads each pushed event back from the context source as the typed event model.
 * When no provider is given, the type is created with a name and no fields.
 */
using xCommons.Extensions;
using xDataService.Interfaces;
using xDataService.Models;
using GraphQL.Types;
using GraphQL.Resolvers;
using xModels.Base;

namespace xDataService.GraphQL {
	public abstract class XBaseGraphQLSubscription<TEntity, TKey, TGraph> : ObjectGraphType where TEntity : XBaseEntity<TKey> where TGraph : IGraphType {
		public XBaseGraphQLSubscription(IXBaseRepositoryEvents<TEntity> eventProvider = null) {
			// The schema name is the runtime class name, so each concrete subclass gets its own
			// name.
			Name = GetType().Name;

			// Without a provider there is nothing to stream, so all six fields are left out.
			if (!eventProvider.IsNull()) {
				// The stream resolver supplies the observable; each value it emits becomes
				// context.Source for the field resolver. The as-cast gives null if the emitted
				// value is not an XBaseEventModel<TEntity>.
				AddField(new FieldType {
					Name = "AddEvent",
					Type = typeof(XBaseGraphQLEventType<TEntity, TKey, TGraph>),
					Resolver = new FuncFieldResolver<XBaseEventModel<TEntity>>(context => context.Source as XBaseEventModel<TEntity>),
					StreamResolver = new SourceStreamResolver<XBaseEventModel<TEntity>>(context => eventProvider.OnAddObservable)
				});

				// Batch variant: the payload is an IEnumerable<TEntity>, so it uses the many-event
				// graph type instead of the single-event one.
				AddField(new FieldType {
					Name = "AddManyEvent",
					Type = typeof(XBaseGraphQLManyEventType<TEntity, TKey, TGraph>),
					Resolver = new FuncFieldResolver<XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>>(context => context.Source as XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>),
					StreamResolver = new SourceStreamResolver<XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>>(context => eventProvider.OnAddManyObservable)
				});

				// Same single-entity pattern as AddEvent, fed by the update observable.
				AddField(new FieldType {
					Name = "UpdateEvent",
					Type = typeof(XBaseGraphQLEventType<TEntity, TKey, TGraph>),
					Resolver = new FuncFieldResolver<XBaseEventModel<TEntity>>(context => context.Source as XBaseEventModel<TEntity>),
					StreamResolver = new SourceStreamResolver<XBaseEventModel<TEntity>>(context => eventProvider.OnUpdateObservable)
				});

				// Batch update notifications, shaped like AddManyEvent.
				AddField(new FieldType {
					Name = "UpdateManyEvent",
					Type = typeof(XBaseGraphQLManyEventType<TEntity, TKey, TGraph>),
					Resolver = new FuncFieldResolver<XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>>(context => context.Source as XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>),
					StreamResolver = new SourceStreamResolver<XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>>(context => eventProvider.OnUpdateManyObservable)
				});

				// Single-entity removals, resolved in the same way as AddEvent.
				AddField(new FieldType {
					Name = "RemoveEvent",
					Type = typeof(XBaseGraphQLEventType<TEntity, TKey, TGraph>),
					Resolver = new FuncFieldResolver<XBaseEventModel<TEntity>>(context => context.Source as XBaseEventModel<TEntity>),
					StreamResolver = new SourceStreamResolver<XBaseEventModel<TEntity>>(context => eventProvider.OnRemoveObservable)
				});

				// Batch removals, resolved in the same way as AddManyEvent.
				AddField(new FieldType {
					Name = "RemoveManyEvent",
					Type = typeof(XBaseGraphQLManyEventType<TEntity, TKey, TGraph>),
					Resolver = new FuncFieldResolver<XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>>(context => context.Source as XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>),
					StreamResolver = new SourceStreamResolver<XBaseEventModel<System.Collections.Generic.IEnumerable<TEntity>>>(context => eventProvider.OnRemoveManyObservable)
				});
			}
		}
	}
}
