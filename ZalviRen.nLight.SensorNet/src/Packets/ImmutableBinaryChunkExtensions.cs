namespace ZalviRen.nLight.SensorNet.Packets
{
    /// <summary>
    /// The range form of <see cref="ImmutableBinaryChunk.GetBytes"/> that callers of other versions use.
    /// </summary>
    public static class ImmutableBinaryChunkExtensions
    {
        /// <summary>
        /// The bytes from <paramref name="startIndex"/> up to (not including)
        /// <paramref name="endIndex"/>; an end index of -1 means the end of the chunk.
        /// </summary>
        public static byte[] GetBytes(this ImmutableBinaryChunk chunk, int startIndex, int endIndex)
        {
            var end = endIndex < 0 ? chunk.Length : endIndex;
            return chunk.GetBytes(startIndex, end - startIndex);
        }
    }
}
