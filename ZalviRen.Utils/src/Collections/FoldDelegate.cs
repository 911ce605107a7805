/*
 * Accumulator step that combines the running seed with one object into the next value.
 */
namespace ZalviRen.Utils.Collections
{
    public delegate TValue FoldDelegate<TValue, TObject>(TValue seed, TObject @object);
}
