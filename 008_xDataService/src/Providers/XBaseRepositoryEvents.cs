/*
 * Publishes repository change notifications on six separate channels: single-item and batch
 * versions of add, update and remove. Each *Event method pushes its model into the matching
 * subject. The matching On*Observable property exposes that same subject read-only, so subscribers
 * receive events of only one kind and shape.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using xDataService.Interfaces;
using xDataService.Models;

namespace xDataService.Providers
{
  public abstract class XBaseRepositoryEvents<T> : IXBaseRepositoryEvents<T>
  {
    /// <summary>
    /// With a replay buffer of one, a late subscriber first receives the latest event. For example,
    /// after two AddEvent calls it gets only the second model, then any later ones.
    /// </summary>
    readonly ISubject<XBaseEventModel<T>> onAddSubject = new ReplaySubject<XBaseEventModel<T>>(1);

    readonly ISubject<XBaseEventModel<T>> onUpdateSubject = new ReplaySubject<XBaseEventModel<T>>(1);

    readonly ISubject<XBaseEventModel<T>> onRemoveSubject = new ReplaySubject<XBaseEventModel<T>>(1);

    /// <summary>
    /// Batch channels carry the whole collection as one event, separate from the single-item
    /// channels.
    /// </summary>
    readonly ISubject<XBaseEventModel<IEnumerable<T>>> onAddManySubject =
                                          new ReplaySubject<XBaseEventModel<IEnumerable<T>>>(1);

    readonly ISubject<XBaseEventModel<IEnumerable<T>>> onUpdateManySubject =
                                          new ReplaySubject<XBaseEventModel<IEnumerable<T>>>(1);

    readonly ISubject<XBaseEventModel<IEnumerable<T>>> onRemoveManySubject =
                                          new ReplaySubject<XBaseEventModel<IEnumerable<T>>>(1);

    /// <summary>
    /// The replay buffer keeps this model as the latest add event.
    /// </summary>
    public void AddEvent(XBaseEventModel<T> model) => onAddSubject.OnNext(model);

    public void UpdateEvent(XBaseEventModel<T> model) => onUpdateSubject.OnNext(model);

    public void RemoveEvent(XBaseEventModel<T> model) => onRemoveSubject.OnNext(model);

    public void AddManyEvent(XBaseEventModel<IEnumerable<T>> model) => onAddManySubject.OnNext(model);

    public void UpdateManyEvent(XBaseEventModel<IEnumerable<T>> model) => onUpdateManySubject.OnNext(model);

    public void RemoveManyEvent(XBaseEventModel<IEnumerable<T>> model) => onRemoveManySubject.OnNext(model);

    /// <summary>
    /// AsObservable lets consumers subscribe without pushing or completing events themselves.
    /// </summary>
    public IObservable<XBaseEventModel<T>> OnAddObservable => onAddSubject.AsObservable();
    
    public IObservable<XBaseEventModel<T>> OnUpdateObservable => onUpdateSubject.AsObservable();

    public IObservable<XBaseEventModel<T>> OnRemoveObservable => onRemoveSubject.AsObservable();

    public IObservable<XBaseEventModel<IEnumerable<T>>> OnAddManyObservable => onAddManySubject.AsObservable();

    public IObservable<XBaseEventModel<IEnumerable<T>>> OnUpdateManyObservable => onUpdateManySubject.AsObservable();

    public IObservable<XBaseEventModel<IEnumerable<T>>> OnRemoveManyObservable => onRemoveManySubject.AsObservable();
  }
}
