/*
 * Records add, change and delete actions on keyed entities in a queue that only holds recent
 * actions, and folds the actions a caller hasn't seen yet into one Diff. Create, Update and Delete
 * stamp each action with a rising id and the current time. Each enqueue and each GetDiff first
 * drops actions older than the hold period from the head. GetDiff takes the last id the caller saw
 * and returns the net adds, changes and deletes after it, with the new last id as a string. That
 * string is the shape ClientCache parses back into a long for its next Diff call.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace Gartabex
{
    public class ActionQueue<TEntity, TKey> : IActionQueue<TEntity, TKey>
    {
        /// <summary>
        /// Hold period added to each ActionTime, so it is in the same units that
        /// TimeHelper.ToUtcInt returns; an action survives while its time plus this is at least the
        /// current time.
        /// </summary>
        private int _holdInQueue;

        /// <summary>
        /// Guards the id increment and the enqueue together, so the queue order is always id order;
        /// GetDiff's SkipWhile depends on that.
        /// </summary>
        private object _locker = new object();
        protected ConcurrentQueue<CacheAction> _actions = new ConcurrentQueue<CacheAction>();
        private IEqualityComparer<TKey> _keyComparer;

        protected Func<TEntity, TKey> _key;
        /// <summary>
        /// The high 32 bits are seeded from the start time and the low bits are counted up by
        /// ++_id, so ids rise strictly within one instance.
        /// </summary>
        protected long _id = ((long)(TimeHelper.ToInt(DateTime.UtcNow))) << 32;

        public ActionQueue(Func<TEntity, TKey> indexer, IEqualityComparer<TKey> keyComparer = null, int holdPeriod = 120)
        {
            _holdInQueue = holdPeriod;
            _key = indexer;
            _keyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
        }

        public void Create(TEntity entity)
        {
            enqueAction(EntityActionType.Add, entity);
        }

        public void Update(TEntity entity)
        {
            enqueAction(EntityActionType.Change, entity);
        }

        public void Delete(TEntity entity)
        {
            Delete(_key(entity));
        }

        public void Delete(TKey key)
        {
            enqueDelete(key);
        }

        private void dequeExpired()
        {
            int now = TimeHelper.ToUtcInt(DateTime.Now);
            CacheAction oldest;
            lock (_locker)
            {
                while (_actions.TryPeek(out oldest))
                {
                    // The head is the oldest action because enqueue order is time order, so
                    // trimming stops at the first action still inside the hold. Example: with a
                    // hold of 120, an action stamped 1000 is kept while now is 1120 or less and is
                    // dropped at 1121.
                    if (oldest.ActionTime + _holdInQueue >= now)
                        break;
                    _actions.TryDequeue(out oldest);
                }
            }
        }

        private void enqueAction(EntityActionType actionType, TEntity entity)
        {
            dequeExpired();
            lock (_locker)
            {
                _actions.Enqueue(new CacheAction()
                {
                    ActionId = ++_id,
                    ActionTime = TimeHelper.ToUtcInt(DateTime.Now),
                    ActionType = actionType,
                    Key = _key(entity),
                    Entity = entity
                });
            }
        }

        private void enqueDelete(TKey key)
        {
            dequeExpired();
            lock (_locker)
            {
                _actions.Enqueue(new CacheAction()
                {
                    ActionId = ++_id,
                    ActionTime = TimeHelper.ToUtcInt(DateTime.Now),
                    ActionType = EntityActionType.Delete,
                    Key = key,
                    Entity = default(TEntity)
                });
            }
        }

        public Diff<TEntity, TKey> GetDiff(long diffId)
        {
            dequeExpired();
            Dictionary<TKey, TEntity> added = new Dictionary<TKey, TEntity>(_keyComparer);
            Dictionary<TKey, TEntity> changed = new Dictionary<TKey, TEntity>(_keyComparer);
            List<TKey> deleted = new List<TKey>();
            // SkipWhile is enough because ids rise along the queue. A diffId of 0 returns every
            // action still held, and expired actions are already gone, so a caller whose id
            // predates them gets no record of them.
            foreach (var action in _actions.SkipWhile(x => x.ActionId <= diffId))
            {
                switch (action.ActionType)
                {
                    case EntityActionType.Add:
                        added[action.Key] = action.Entity;
                        break;
                    case EntityActionType.Change:
                        // A change to a key added within this same diff stays an add, carrying the
                        // newest entity.
                        if (added.ContainsKey(action.Key))
                            added[action.Key] = action.Entity;
                        else
                            changed[action.Key] = action.Entity;
                        break;
                    case EntityActionType.Delete:
                        // A delete cancels any earlier add or change in the window, but the key is
                        // still listed in deleted, once per delete action. An Add that follows a
                        // Delete leaves the key in both added and deleted.
                        added.Remove(action.Key);
                        changed.Remove(action.Key);
                        deleted.Add(action.Key);
                        break;
                }
                // Tracks the last id processed. If nothing is newer, the caller's own diffId is
                // returned unchanged. Example: actions 5 Add k1, 6 Change k1, 7 Delete k2 with
                // diffId 4 give added {k1 with the entity from 6}, no changes, deleted [k2],
                // DiffId "7".
                diffId = action.ActionId;
            }
            return new Diff<TEntity, TKey>()
            {
                Added = added.Values.ToList(),
                Changed = changed.Values.ToList(),
                Deleted = deleted,
                DiffId = diffId.ToString()
            };
        }

        protected class CacheAction
        {
            public long ActionId { get; set; }
            public EntityActionType ActionType { get; set; }
            public TKey Key { get; set; }
            public TEntity Entity { get; set; }
            public int ActionTime { get; set; }
        }
    }
}
