/*
 * Parameterless factory delegate that produces one TOut value on each call.
 */
namespace ZalviRen.Utils.Collections
{
    public delegate TOut Generator<TOut>();
}
