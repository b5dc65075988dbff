/*
 * Declares the publish and subscribe sides of store change notifications. Six methods push an
 * event model and six observables expose the resulting streams, paired by action and by single
 * item versus collection. Collection events wrap an IEnumerable of T in one model, so a batch
 * arrives as one notification rather than one per item.
 */
using System;
using System.Collections.Generic;
using xModels.Base;

namespace xModels.Interfaces
{
    public interface IXBaseStoreEvents<T, TKey> where T : XBaseStorableDto<TKey>
    {
        void AddEvent(XBaseStorableDtoEventModel<T> model);
        void UpdateEvent(XBaseStorableDtoEventModel<T> model);
        void RemoveEvent(XBaseStorableDtoEventModel<T> model);

        void AddManyEvent(XBaseStorableDtoEventModel<IEnumerable<T>> model);
        void UpdateManyEvent(XBaseStorableDtoEventModel<IEnumerable<T>> model);
        void RemoveManyEvent(XBaseStorableDtoEventModel<IEnumerable<T>> model);

        IObservable<XBaseStorableDtoEventModel<T>> OnAddObservable { get; }
        IObservable<XBaseStorableDtoEventModel<T>> OnUpdateObservable { get; }
        IObservable<XBaseStorableDtoEventModel<T>> OnRemoveObservable { get; }

        IObservable<XBaseStorableDtoEventModel<IEnumerable<T>>> OnAddManyObservable { get; }
        IObservable<XBaseStorableDtoEventModel<IEnumerable<T>>> OnUpdateManyObservable { get; }
        IObservable<XBaseStorableDtoEventModel<IEnumerable<T>>> OnRemoveManyObservable { get; }
    }
}
