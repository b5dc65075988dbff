/*
 * Pairs each raise method with an observable for add, update and remove, both for single items and
 * for sequences wrapped in XBaseEventModel<IEnumerable<T>>, giving six of each.
 */
using System;
using System.Collections.Generic;
using xDataService.Models;

namespace xDataService.Interfaces
{
    public interface IXBaseRepositoryEvents<T>
    {
        void AddEvent(XBaseEventModel<T> model);
        void UpdateEvent(XBaseEventModel<T> model);
        void RemoveEvent(XBaseEventModel<T> model);

        void AddManyEvent(XBaseEventModel<IEnumerable<T>> model);
        void UpdateManyEvent(XBaseEventModel<IEnumerable<T>> model);
        void RemoveManyEvent(XBaseEventModel<IEnumerable<T>> model);

        /// <summary>
        /// Single-item observables carry XBaseEventModel&lt;T&gt;; the many-item ones below carry a
        /// whole sequence in one event.
        /// </summary>
        IObservable<XBaseEventModel<T>> OnAddObservable { get; }
        IObservable<XBaseEventModel<T>> OnUpdateObservable { get; }
        IObservable<XBaseEventModel<T>> OnRemoveObservable { get; }

        IObservable<XBaseEventModel<IEnumerable<T>>> OnAddManyObservable { get; }
        IObservable<XBaseEventModel<IEnumerable<T>>> OnUpdateManyObservable { get; }
        IObservable<XBaseEventModel<IEnumerable<T>>> OnRemoveManyObservable { get; }
    }
}
