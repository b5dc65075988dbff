/*
 * Keeps items in a static ConcurrentBag keyed by each item's Id, which GetKey reads by reflection.
 * Reads query the bag directly. Writes take STORE_LOCK, and removals rebuild the bag without the
 * removed keys and swap it into STORE. After a change, the write operations notify the optional
 * IXBaseStoreEvents. Operations chain through each other: Get and Add start with IsExistsByKey,
 * RemoveByKey calls Get and then Remove, and UpdateMany runs Update for each item.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reactive.Subjects;
using System.Reflection;
using System.Threading.Tasks;
using xCommons.Extensions;
using xModels.Base;
using xModels.Extensions;
using xModels.Interfaces;

namespace xModels.Providers
{
    /// <summary>
    /// T must be a class derived from XBaseStorableDto, so stored items are references, and changes
    /// to a returned item change the stored one.
    /// </summary>
    public abstract class XBaseInMemoryStore<T, TKey> : IXBaseStore<T, TKey> where T : XBaseStorableDto<TKey>
    {
        #region Vars
        /// <summary>
        /// Static, so every instance of the same closed XBaseInMemoryStore&lt;T, TKey&gt; type
        /// shares one bag, including different subclasses with the same T and TKey; it is not
        /// readonly because removals replace it.
        /// </summary>
        private static ConcurrentBag<T> STORE = new ConcurrentBag<T>();
        /// <summary>
        /// Taken by every write, so an add is not made to a bag that a removal is replacing.
        /// </summary>
        private static readonly object STORE_LOCK = new object();
        /// <summary>
        /// May be null; each On* helper then raises nothing.
        /// </summary>
        private readonly IXBaseStoreEvents<T, TKey> events;
        #endregion

        protected XBaseInMemoryStore(IXBaseStoreEvents<T, TKey> events = default)
        {
            this.events = events;
        }

        #region Get Operations

        /// <summary>
        /// Returns the bag STORE holds at the call; a later removal swaps in a new bag, so this
        /// sequence does not reflect that removal.
        /// </summary>
        public Task<IEnumerable<T>> GetAll()
        {
            var result = STORE.AsEnumerable();
            return Task.FromResult(result);
        }

        public Task<T> Get(TKey key)
        {
            // The existence check runs on the thread pool and the lookup runs in its continuation;
            // a missing key, or a lookup that throws, yields default.
            return IsExistsByKey(key).ContinueWith(isExistsTask =>
           {
               var isExists = isExistsTask.RunTask();

               if (!isExists)
               {
                   return default;
               }

               try
               {
                   var result = STORE.FirstOrDefault(i => GetKey(i).Equals(key));
                   return result;
               }
               catch
               {
                   return default;
               }
           });
        }

        /// <summary>
        /// A null condition yields an empty sequence; otherwise the filter is deferred over the bag
        /// current at the call.
        /// </summary>
        public Task<IEnumerable<T>> FindMany(Expression<Func<T, bool>> condition)
        {
            if (condition.IsNull())
            {
                return Task.FromResult((new List<T>()).AsEnumerable());
            }

            var compiledFunc = condition.Compile();
            var result = STORE.Where(compiledFunc);

            return Task.FromResult(result);
        }

        public Task<T> FindOne(Expression<Func<T, bool>> condition)
        {
            // A null condition, or no match, yields default.
            if (condition.IsNull()) { return Task.FromResult(default(T)); }

            var compiledFunc = condition.Compile();
            var result = STORE.FirstOrDefault(compiledFunc);

            return Task.FromResult(result);
        }


        #endregion

        #region Add Operations


        public Task<bool> Add(T item)
        {
            // A null item, or one whose key GetKey reports as null, is refused up front.
            if (item.IsNull() || GetKey(item).IsNull())
            {
                return Task.FromResult(false);
            }

            // Completes with false for a key already stored, and with true once the item is in the
            // bag.
            return IsExistsByKey(GetKey(item)).ContinueWith(isExistsTask =>
            {
                var isExists = isExistsTask.RunTask();
                if (isExists)
                {
                    return false;
                }
                else
                {
                    lock (STORE_LOCK)
                    {
                        // Checked again under the lock, so two Adds of one key do not both store it.
                        if (STORE.Any(i => GetKey(i).Equals(GetKey(item))))
                        {
                            return false;
                        }

                        STORE.Add(item);
                    }

                    // Raised after the lock is released, so event handlers do not run while
                    // holding STORE_LOCK.
                    OnAdd(item);

                    return true;
                }
            });

        }

        /// <summary>
        /// Returns false when the request is null or empty, when no item is new, or on an
        /// exception; OnAddMany receives only the items actually added.
        /// </summary>
        public Task<bool> AddMany(XBaseRangeRequest<T> items)
        {
            if (items.IsNull() || !items.Items.HasChild())
            {
                return Task.FromResult(false);
            }

            // Skips items with a null key and those whose key is already stored; ToList fixes this
            // selection before the lock is taken.
            var notInStoreItems = items.Items.Where(i => !GetKey(i).IsNull() && !STORE.Any(si => GetKey(i).Equals(GetKey(si)))).ToList();

            if (!notInStoreItems.HasChild())
            {
                return Task.FromResult(false);
            }

            try
            {
                lock (STORE_LOCK)
                {
                    // Checked again under the lock, so a concurrent add of one key does not store it twice.
                    notInStoreItems = notInStoreItems.Where(i => !STORE.Any(si => GetKey(i).Equals(GetKey(si)))).ToList();
                    if (!notInStoreItems.HasChild())
                    {
                        return Task.FromResult(false);
                    }

                    notInStoreItems.ForEach(mi => STORE.Add(mi));
                }
                OnAddMany(notInStoreItems);

                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        }

        #endregion

        #region Remove Operations

        /// <summary>
        /// The key decides whether the item is present, and which stored item is removed.
        /// </summary>
        public Task<bool> Remove(T item)
        {
            // A null item, or one with no stored match for its key, returns false without touching
            // the bag.
            if (item.IsNull() || !STORE.Any(i => GetKey(i).Equals(GetKey(item))))
            {
                return Task.FromResult(false);
            }

            try
            {
                // Drops every stored item that shares the key; OnRemove then receives the
                // argument, not the stored instance.
                RemoveItemFromStore(item);
                OnRemove(item);

                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }

        }

        public Task<bool> RemoveByKey(TKey key)
        {
            // Looks the item up by key first, so a missing key completes with false before any
            // removal.
            return Get(key).ContinueWith(getTask =>
           {
               var storedItem = getTask.RunTask();


               if (storedItem.IsNull())
               {
                   return false;
               }


               bool removeResult = false;

               try
               {
                   // Reads Remove's result with RunTask inside this continuation; an exception
                   // counts as not removed.
                   removeResult = Remove(storedItem).RunTask();
               }
               catch
               {
                   removeResult = false;
               }

               return removeResult;
           });
        }

        public Task<bool> RemoveMany(XBaseRangeRequest<T> items)
        {

            if (items.IsNull() || !items.Items.HasChild())
            {
                return Task.FromResult(false);
            }


            // Keeps the requested items whose key is stored; the others are ignored instead of
            // failing the call.
            var mustRemoveItems = items.Items.Where(i => STORE.Any(si => GetKey(si).Equals(GetKey(i)))).ToList();

            if (!mustRemoveItems.HasChild())
            {
                return Task.FromResult(false);
            }

            try
            {
                // A single rebuild of the bag removes all matched keys and raises OnRemoveMany
                // with the matched request items.
                RemoveItemsFromStore(mustRemoveItems);
                return Task.FromResult(true);
            }
            catch
            {
                return Task.FromResult(false);
            }
        }

        #endregion

        #region Update Operations
        /// <summary>
        /// Merges item into the stored item with the same key through UpdateData, applying the
        /// white and black lists, the value providers and the null-or-empty flag. Yields default
        /// when the key is absent or any step throws.
        /// </summary>
        public Task<T> Update(T item, ICollection<string> propertyWhiteList = default, ICollection<string> propertyBlackList = default, ICollection<KeyValuePair<string, Func<T, object>>> propertyValueProviders = default, bool updateWithNullOrEmptyValues = false)
        {
            return Get(GetKey(item)).ContinueWith(getTask =>
           {
               var storedItem = getTask.RunTask();


               if (storedItem.IsNull())
               {
                   return default;
               }

               try
               {
                   // Same reference as storedItem, since T is a class, so UpdateData changes the
                   // instance already in the bag.
                   var updatedStoredItem = storedItem;
                   updatedStoredItem.UpdateData(item, propertyWhiteList, propertyBlackList, propertyValueProviders, updateWithNullOrEmptyValues);
                   // Removal and re-add happen under one lock; RemoveItemFromStore takes
                   // STORE_LOCK again, which a C# lock allows on the same thread.
                   lock (STORE_LOCK)
                   {
                       RemoveItemFromStore(storedItem);
                       STORE.Add(updatedStoredItem);
                   }

                   // The event carries the incoming item, while the method returns the merged
                   // stored one.
                   OnUpdate(item);

                   return updatedStoredItem;
               }
               catch
               {
                   return default;
               }

           });
        }


        public Task<bool> UpdateMany(XBaseRangeRequest<T> items, ICollection<string> propertyWhiteList = default, ICollection<string> propertyBlackList = default, ICollection<KeyValuePair<string, Func<T, object>>> propertyValueProviders = default, bool updateWithNullOrEmptyValues = false)
        {
            if (items.IsNull() || !items.Items.HasChild())
            {
                return Task.FromResult(false);
            }

            // Deferred query: it is evaluated again against STORE each time it is enumerated, by
            // HasChild, by Select and by OnUpdateMany.
            var mustUpdateItems = items.Items.Where(i => STORE.Any(si => GetKey(i).Equals(GetKey(si))));

            if (!mustUpdateItems.HasChild())
            {
                return Task.FromResult(false);
            }

            var updateItemTasks = mustUpdateItems.Select(i => Update(i, propertyWhiteList, propertyBlackList, propertyValueProviders, updateWithNullOrEmptyValues));

            // All the Updates run concurrently; each one raises its own OnUpdate in addition to
            // the OnUpdateMany raised here.
            return Task.WhenAll(updateItemTasks).ContinueWith(updateTasks =>
           {
               var updateResults = updateTasks.RunTask();
               // One default result, from a key no longer found or an update that threw, makes the
               // whole call false, while the other updates stay applied.
               if (!updateResults.HasChild() || updateResults.Any(r => r.IsNull()))
               {
                   return false;
               }

               OnUpdateMany(mustUpdateItems);

               return true;
           });
        }
        #endregion


        #region Check Operations
        public Task<bool> IsExists(Expression<Func<T, bool>> condition)
        {
            // A null condition counts as no match.
            if (condition.IsNull())
            {
                return Task.FromResult(false);
            }

            var compiledFunc = condition.Compile();
            var result = STORE.Any(compiledFunc);

            return Task.FromResult(result);
        }

        public Task<bool> IsExistsByKey(TKey key)
        {
            // Runs the scan on the thread pool; Get and Add build on this task.
            return Task.Run(() => STORE.Any(i => GetKey(i).Equals(key)));
        }

        #endregion
        public Task<int> Count()
        {
            // Counts the bag current at the call.
            var result = STORE.Count();
            return Task.FromResult(result);
        }


        #region Manage Key
        /// <summary>
        /// Finds a public property named Id by reflection and writes id into it; without such a
        /// property nothing happens.
        /// </summary>
        public void SetKey(ref T item, TKey id)
        {
            PropertyInfo[] propertiesInfo = item.GetType().GetProperties();
            PropertyInfo idProp = propertiesInfo.FirstOrDefault(p => p.Name == "Id");

            if (idProp.IsNull())
            {
                return;
            }

            // Unwraps Nullable<> so that, for example, a long id of 5 is stored into an int? Id as
            // int 5 via Convert.ChangeType, which throws if no conversion exists; a null id writes
            // null.
            var targetType = Nullable.GetUnderlyingType(idProp.PropertyType) ?? idProp.PropertyType;
            var convertedValue = id == null ? null : Convert.ChangeType(id, targetType);

            idProp.SetValue(item, convertedValue, default);
        }

        /// <summary>
        /// Reads Id by reflection from the runtime type and turns its string form back into TKey.
        /// </summary>
        public TKey GetKey(T item)
        {
            PropertyInfo[] propertiesInfo = item.GetType().GetProperties();
            PropertyInfo idProp = propertiesInfo.FirstOrDefault(p => p.Name == "Id");

            string idStr = string.Empty;
            if (idProp.IsNull())
            {
                idStr = string.Empty;
            }
            else
            {
                idStr = idProp.GetValue(item)?.ToString();
            }

            // A missing Id property, or a null or empty value, yields default(TKey).
            if (idStr.IsNullOrEmpty())
            {
                return default;
            }

            // Guid keys skip parsing and come straight from item.Id.
            if (idStr.IsGuid() && typeof(TKey) == typeof(Guid))
            {
                return item.Id;
            }

            TKey result;
            // Other keys try FromJSON first and fall back to ConvertTo if it throws; for an int Id
            // of 42 the text passed on is "42".
            try
            {
                result = idStr.FromJSON<TKey>();
            }
            catch
            {
                result = idStr.ConvertTo<TKey>();

            }

            return result;
        }
        #endregion


        #region Private
        /// <summary>
        /// Removes the stored items with the same key. It raises no event, as Update removes and
        /// adds back the item it changes.
        /// </summary>
        private void RemoveItemFromStore(T item)
        {
            lock (STORE_LOCK)
            {
                // Builds a new bag without the matching items and swaps it into STORE; readers
                // that hold the old bag keep seeing it.
                STORE = new ConcurrentBag<T>(STORE.Where(i => !GetKey(i).Equals(GetKey(item))));
            }
        }

        private void RemoveItemsFromStore(IEnumerable<T> items)
        {
            // Keys are computed once, before the lock, and each stored item's key is looked up in
            // this list during the rebuild.
            var keys = items.Select(GetKey).ToList();
            lock (STORE_LOCK)
            {
                STORE = new ConcurrentBag<T>(STORE.Where(i => !keys.Contains(GetKey(i))));
            }
            // Raised after the lock is released, with the items as they were passed in.
            OnRemoveMany(items);
        }

        /// <summary>
        /// Each On* helper wraps its payload in an XBaseStorableDtoEventModel and calls the
        /// matching IXBaseStoreEvents method.
        /// </summary>
        private void OnAdd(T item)
        {
            if (!events.IsNull())
            {
                events.AddEvent(new XBaseStorableDtoEventModel<T>(item));
            }
        }

        private void OnUpdate(T item)
        {
            if (!events.IsNull())
            {
                events.UpdateEvent(new XBaseStorableDtoEventModel<T>(item));
            }
        }

        private void OnRemove(T item)
        {
            if (!events.IsNull())
            {
                events.RemoveEvent(new XBaseStorableDtoEventModel<T>(item));
            }
        }

        private void OnAddMany(IEnumerable<T> items)
        {
            if (!events.IsNull())
            {
                events.AddManyEvent(new XBaseStorableDtoEventModel<IEnumerable<T>>(items));
            }
        }

        private void OnUpdateMany(IEnumerable<T> items)
        {
            if (!events.IsNull())
            {
                events.UpdateManyEvent(new XBaseStorableDtoEventModel<IEnumerable<T>>(items));
            }
        }

        private void OnRemoveMany(IEnumerable<T> items)
        {
            if (!events.IsNull())
            {
                events.RemoveManyEvent(new XBaseStorableDtoEventModel<IEnumerable<T>>(items));
            }
        }
        #endregion
    }
}
