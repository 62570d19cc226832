namespace Gartabex
{
    /// <summary>
    /// An entity that a bulk call refused; the bulk calls answer a list of them.
    /// </summary>
    public class EntityError
    {
    }
}
