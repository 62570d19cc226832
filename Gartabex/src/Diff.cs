/*
 * Holds one batch of changes: entities added and changed, the keys of those deleted, and the
 * batch's id as text.
 */
using System.Collections.Generic;

namespace Gartabex
{
    public class Diff<TEntity, TKey>
    {
        public List<TEntity> Added { get; set; }
        public List<TEntity> Changed { get; set; }
        public List<TKey> Deleted { get; set; }
        public string DiffId { get; set; }
    }
}
