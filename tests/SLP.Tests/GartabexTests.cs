/*
 * Unit tests for the Gartabex helpers, each asserting what one of them is expected to do: an
 * ActionQueue folding creates, updates and deletes into a diff and expiring old actions, a
 * ClientCache following such a queue, the fixed and partial data caches, a BinaryBuffer's number
 * and bit layout, and the static crypto and hash helpers under different secrets. GetAll filters
 * are text expressions over Item's properties, written here in any letter case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gartabex;
using Xunit;

namespace SLP.Tests
{
    public class GartabexTests
    {
        public class Item
        {
            public int Id { get; set; }
            public string Name { get; set; }
        }

        [Fact]
        public void ActionQueueFoldsActionsIntoDiffSinceId()
        {
            var queue = new ActionQueue<Item, int>(x => x.Id);
            queue.Create(new Item { Id = 1, Name = "a" });
            queue.Create(new Item { Id = 2, Name = "b" });
            // Item 2 is created and updated before any diff is taken, so the diff is expected to
            // list it once, as added with its latest name "b2".
            queue.Update(new Item { Id = 2, Name = "b2" });
            queue.Update(new Item { Id = 3, Name = "c2" });
            // Item 4 is created and deleted in the same window, so it is expected only in Deleted,
            // never in Added.
            queue.Create(new Item { Id = 4 });
            queue.Delete(4);

            var diff = queue.GetDiff(0);
            Assert.Equal(new[] { "a", "b2" }, diff.Added.Select(x => x.Name));
            Assert.Equal("c2", diff.Changed.Single().Name);
            Assert.Equal(new[] { 4 }, diff.Deleted);

            // Asking again from the returned DiffId is expected to give an empty diff that keeps
            // the same DiffId, since nothing happened in between.
            var next = queue.GetDiff(long.Parse(diff.DiffId));
            Assert.Empty(next.Added.Concat(next.Changed));
            Assert.Empty(next.Deleted);
            Assert.Equal(diff.DiffId, next.DiffId);
        }

        [Fact]
        public void ActionQueueDropsExpiredActions()
        {
            // With a hold period of zero, the action is expected to be gone from a diff taken a
            // little over a second later.
            var queue = new ActionQueue<Item, int>(x => x.Id, holdPeriod: 0);
            queue.Create(new Item { Id = 1 });
            Thread.Sleep(1100);
            Assert.Empty(queue.GetDiff(0).Added);
        }

        [Fact]
        public void ClientCacheFollowsActionQueue()
        {
            // The README's example.
            var server = new ActionQueue<Item, int>(x => x.Id);
            var cache = new ClientCache<int, Item>(new ClientCache<int, Item>.Configuration
            {
                Index = x => x.Id,
                Fetch = id => null,
                Diff = diffId => server.GetDiff(diffId)
            });
            server.Create(new Item { Id = 1, Name = "one" });
            server.Create(new Item { Id = 2, Name = "two" });
            cache.Refresh();
            server.Update(new Item { Id = 2, Name = "TWO" });
            server.Delete(1);
            cache.Refresh();
            // Only item 2, renamed "TWO", is expected to match the lower-case filter, and item 1
            // to be gone after its delete.
            Assert.Equal("TWO", cache.GetAll("name.StartsWith(\"T\")").Single().Name);
            Assert.Equal(1, cache.Count);

            // A key deleted and created again between two refreshes holds the new entity.
            server.Delete(2);
            server.Create(new Item { Id = 2, Name = "new" });
            cache.Refresh();
            Assert.Equal("new", cache.GetAll().Single().Name);
        }

        [Fact]
        public void ClientCacheFetchesMissingItemsAndKeepsToMaxSize()
        {
            var server = new ActionQueue<Item, int>(x => x.Id);
            var fetched = new List<int>();
            var cache = new ClientCache<int, Item>(new ClientCache<int, Item>.Configuration
            {
                Index = x => x.Id,
                Fetch = id => { fetched.Add(id); return id < 100 ? new Item { Id = id } : null; },
                Diff = diffId => server.GetDiff(diffId),
                MaxSize = 2
            });
            for (int i = 1; i <= 4; i++)
                server.Create(new Item { Id = i });
            cache.Refresh();
            Assert.Equal(2, cache.Count);

            Assert.Equal(7, cache.Get(7).Id);
            Assert.Null(cache.Get(100));
            // Only 7 and 100 are expected here: Refresh fills the cache from the diff without
            // calling Fetch, and the null fetched for 100 adds nothing.
            Assert.Equal(new[] { 7, 100 }, fetched);
            // The diff leaves 3 and 4, the fetched 7 then pushes out 3, and GetAll is expected to
            // list the newest first.
            Assert.Equal(new[] { 7, 4 }, cache.GetAll().Select(x => x.Id));
        }

        [Fact]
        public void FixedDataCacheKeepsKeyedItems()
        {
            var cache = new FixedDataCache<int, Item>(x => x.Id, () => new[] { new Item { Id = 1, Name = "a" } });
            cache.Add(new Item { Id = 2, Name = "b" });
            Assert.False(cache.TryAdd(new Item { Id = 2 }));
            Assert.Throws<ArgumentException>(() => cache.Add(new Item { Id = 1 }));
            Assert.Throws<KeyNotFoundException>(() => cache.Update(new Item { Id = 9 }));
            cache.Update(new Item { Id = 2, Name = "B" });
            cache.AddOrUpdate(new Item { Id = 3, Name = "c" });
            // For a present key the stored "a" is expected back and the factory's "x" unused; for
            // the absent key 4 the factory's item is stored.
            Assert.Equal("a", cache.GetOrAdd(1, () => new Item { Id = 1, Name = "x" }).Name);
            Assert.Equal("d", cache.GetOrAdd(4, () => new Item { Id = 4, Name = "d" }).Name);
            cache.Delete(1);

            Assert.Null(cache.Get(1));
            Assert.Equal(new[] { "B", "c" }, cache.GetAll("ID>1 and id<4").Select(x => x.Name));
            Assert.Equal(3, cache.Count);
        }

        [Fact]
        public void PartialDataCacheDropsLeastRecentlyUsed()
        {
            // With room for two, reading item 1 makes item 2 the least recently used, so adding
            // item 3 is expected to drop 2 and leave the order 3, 1.
            var cache = new PartialDataCache<int, Item>(x => x.Id, size: 2);
            cache.Add(new Item { Id = 1 });
            cache.Add(new Item { Id = 2 });
            cache.Get(1);
            cache.Add(new Item { Id = 3 });

            Assert.Null(cache.Get(2));
            Assert.Equal(new[] { 3, 1 }, cache.GetAll().Select(x => x.Id));
            Assert.Equal(new[] { 3 }, cache.GetAll("id=3").Select(x => x.Id));
        }

        [Fact]
        public void BinaryBufferReadsAndWritesNumbersAndBits()
        {
            var buffer = new BinaryBuffer(8);
            buffer.SetInt(-5, 4);
            Assert.Equal(-5, buffer.GetInt(4));

            // 0xB is binary 1011; written 4 bits wide from bit 6, low bit first, its low bits 1
            // and 1 fill bits 6 and 7 of byte 0 (0xC0) and its high bits 0 and 1 fill bits 0 and 1
            // of byte 1 (0x02).
            buffer.SetBits(0xB, 6, 4);
            Assert.Equal(new byte[] { 0xC0, 0x02 }, buffer.Take(2));
            Assert.Equal(0xB, buffer.GetBits(6, 4));
            Assert.Equal(-5, buffer.GetSignedBits(6, 4));
            Assert.Equal(3, buffer.GetSignedBits(6, 3));

            // Eight-bit items starting at item 1 are bytes 1 to 4: 0x02, two zeros, and 0xFB, the
            // low byte of the -5 written at byte 4.
            Assert.Equal(new[] { 0x02, 0, 0, 0xFB }, buffer.Bits(8, 1).Take(4));
            // Four-bit items from the start, low nibble first: byte 0 (0xC0) gives 0 and 0xC,
            // which is -4 signed, and byte 1 (0x02) gives 2 and 0.
            Assert.Equal(new[] { 0, -4, 2, 0 }, buffer.SignedBits(4).Take(4));
        }

        [Fact]
        public void CryptoRoundTripsWithItsSecret()
        {
            GartabexCrypto.Initialize("first secret");
            string cipher = GartabexCrypto.Encrypt("ESD test");
            Assert.NotEqual("ESD test", cipher);
            Assert.Equal("ESD test", GartabexCrypto.Decrypt(cipher));

            GartabexCrypto.Initialize("second secret");
            Assert.NotEqual(cipher, GartabexCrypto.Encrypt("ESD test"));
        }

        [Fact]
        public void HashUsesTheSecretOfItsModulus()
        {
            // With the two secrets "one" and "two", moduli 0 and 2 are expected to hash "x" alike
            // and modulus 1 differently.
            GartabexHash.Initialize("one|two");
            Assert.Equal(GartabexHash.Hash("x", 0), GartabexHash.Hash("x", 2));
            Assert.NotEqual(GartabexHash.Hash("x", 0), GartabexHash.Hash("x", 1));
            Assert.Null(GartabexHash.Hash(null));
        }
    }
}
