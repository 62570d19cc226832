/*
 * Declares the kinds of entity change and a queue that records creates, updates and deletes (by
 * entity or by key) and answers a Diff for an id.
 */
namespace Gartabex
{
    public enum EntityActionType
    {
        Add,
        Change,
        Delete
    }

    public interface IActionQueue<TEntity, TKey>
    {
        void Create(TEntity entity);
        void Update(TEntity entity);
        void Delete(TEntity entity);
        void Delete(TKey key);
        Diff<TEntity, TKey> GetDiff(long diffId);
    }
}
