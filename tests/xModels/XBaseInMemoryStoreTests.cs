/*
 * Tests an in-memory keyed store together with the events object passed to its constructor. Writes
 * go through the store, and handlers subscribed to the event observables record which keys were
 * added or removed. The first test resolves the store from a service collection and checks a
 * single add, get, update and remove. The second checks that the bulk events carry only the items
 * that were actually written. The third runs overlapping adds, removes and an update from many
 * tasks, then checks the final set of keys.
 */
using Microsoft.Extensions.DependencyInjection;
using xModels.Base;
using xModels.Extensions;
using xModels.Interfaces;
using xModels.Providers;
using Xunit;

namespace xTests.xModels
{
    /// <summary>
    /// Int-keyed item used by every test. Only Id decides which stored item an operation hits, and
    /// Text shows which write was kept.
    /// </summary>
    public class NoteDto : XBaseStorableDto<int>
    {
        public override int Id { get; set; }
        public string Text { get; set; }
    }

    public class NoteEvents : XBaseStoreEvent<NoteDto, int> { }

    /// <summary>
    /// String-keyed item whose Id stays null unless it is set, used to show that an item without a
    /// key is refused.
    /// </summary>
    public class TagDto : XBaseStorableDto<string>
    {
        public override string Id { get; set; }
    }

    /// <summary>
    /// Uses the parameterless base constructor, so no events object is supplied.
    /// </summary>
    public class TagStore : XBaseInMemoryStore<TagDto, string> { }

    public class NoteStore : XBaseInMemoryStore<NoteDto, int>
    {
        public NoteStore(NoteEvents events) : base(events) { }
    }

    public class XBaseInMemoryStoreTests
    {
        [Fact]
        public async Task StoreKeepsItemsByKeyAndRaisesEvents()
        {
            var events = new NoteEvents();
            var services = new ServiceCollection();
            // Registers this existing instance under the store interface. The asserts on added and
            // removed below show that the resolved store raises its events on the same events
            // object the subscriptions listen to.
            services.AddXStore<NoteStore, IXBaseStore<NoteDto, int>, NoteDto, int>(new NoteStore(events));
            var store = services.BuildServiceProvider().GetRequiredService<IXBaseStore<NoteDto, int>>();
            var added = new List<int>();
            var removed = new List<int>();
            // Each handler records only the key of the item in the event. The subscription is
            // disposed when the test ends.
            using var addSubscription = events.OnAddObservable.Subscribe(e => added.Add(e.Model.Id));
            using var removeSubscription = events.OnRemoveObservable.Subscribe(e => removed.Add(e.Model.Id));

            Assert.True(await store.Add(new NoteDto { Id = 41, Text = "a" }));
            Assert.Equal("a", (await store.Get(41)).Text);
            Assert.Contains(41, added);
            // An update raises no remove event.
            Assert.Equal("b", (await store.Update(new NoteDto { Id = 41, Text = "b" })).Text);
            Assert.Empty(removed);
            // An item without a key is refused.
            Assert.False(await new TagStore().Add(new TagDto()));

            // A copy with the same key removes the stored item.
            Assert.True(await store.Remove(new NoteDto { Id = 41 }));
            Assert.Null(await store.Get(41));
            Assert.Contains(41, removed);
            // A second remove of the same key finds nothing and returns false rather than
            // throwing.
            Assert.False(await store.Remove(new NoteDto { Id = 41 }));
        }

        [Fact]
        public async Task BulkEventsCarryTheAddedAndRemovedItems()
        {
            var events = new NoteEvents();
            var store = new NoteStore(events);
            List<int> addedMany = null, removedMany = null;
            using var addSubscription = events.OnAddManyObservable.Subscribe(e => addedMany = e.Model.Select(n => n.Id).ToList());
            using var removeSubscription = events.OnRemoveManyObservable.Subscribe(e => removedMany = e.Model.Select(n => n.Id).ToList());
            // Key 1 is stored first, so the bulk add below meets one duplicate.
            await store.Add(new NoteDto { Id = 1 });

            // AddMany still returns true with a duplicate in the batch, but its event holds only
            // keys 2 and 3, the items it actually stored.
            Assert.True(await store.AddMany(new XBaseRangeRequest<NoteDto> { Items = new[] { new NoteDto { Id = 1 }, new NoteDto { Id = 2 }, new NoteDto { Id = 3 } } }));
            Assert.Equal(new[] { 2, 3 }, addedMany);

            Assert.True(await store.RemoveMany(new XBaseRangeRequest<NoteDto> { Items = new[] { new NoteDto { Id = 2 }, new NoteDto { Id = 3 } } }));
            Assert.Equal(new[] { 2, 3 }, removedMany);
        }

        [Fact]
        public async Task ConcurrentWritesKeepEveryItemOnce()
        {
            var store = new NoteStore(new NoteEvents());
            // Keys 1000 to 1199 are stored up front, and the concurrent phase then adds keys 2000
            // to 2199.
            var ids = Enumerable.Range(1000, 200).ToList();
            await store.AddMany(new XBaseRangeRequest<NoteDto> { Items = ids.Select(i => new NoteDto { Id = i }).ToList() });

            // Each new key is added twice (Add and AddMany), alongside removes of half the stored items and an update of the rest.
            var updated = store.UpdateMany(new XBaseRangeRequest<NoteDto> { Items = ids.Skip(100).Select(i => new NoteDto { Id = i, Text = "u" }).ToList() });
            var adds = new List<Task<bool>>();
            var removes = new List<Task<bool>>();
            foreach (var i in ids)
            {
                // Each new key is raced through both Add and a one-item AddMany. Each lambda
                // captures its own loop variable, so it sees its own key.
                adds.Add(Task.Run(() => store.Add(new NoteDto { Id = i + 1000 })));
                adds.Add(Task.Run(() => store.AddMany(new XBaseRangeRequest<NoteDto> { Items = new[] { new NoteDto { Id = i + 1000 } } })));
                // Keys 1000 to 1099 are removed while the update of keys 1100 to 1199 runs.
                if (i < 1100) removes.Add(Task.Run(() => store.RemoveByKey(i)));
            }
            // Of the 400 add calls exactly 200 must report success, one per new key. So a key is
            // neither stored twice nor refused by both paths.
            Assert.Equal(200, (await Task.WhenAll(adds)).Count(added => added));
            Assert.All(await Task.WhenAll(removes), Assert.True);
            Assert.True(await updated);

            var stored = (await store.FindMany(n => n.Id >= 1000)).Select(n => n.Id).OrderBy(i => i);
            // Expected result: keys 1100 to 1199 survive the removes and are followed by 2000 to
            // 2199, in ascending order because the query result is sorted.
            Assert.Equal(ids.Skip(100).Concat(ids.Select(i => i + 1000)), stored);
        }
    }
}
