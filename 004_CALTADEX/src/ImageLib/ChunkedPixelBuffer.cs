using System.Collections;

namespace CALTADEX.ImageLib
{
    /// <summary>
    /// An implementation of IList that supports appending chunks
    /// of data efficiently, i.e. without doing a copy.  This class
    /// allows reuse of the IList<ushort> functionality while avoiding
    /// extra memory usage for combining chunks of (uncompressed) image data
    /// in a single array.
    /// </summary>
    public class ChunkedPixelBuffer : IList<ushort>
    {
        /// <summary>
        /// Chunks are kept in push order; a flat index runs through them in that order.
        /// </summary>
        private readonly List<ushort[]> chunks = new();

        public ChunkedPixelBuffer()
        {
            this.Count = 0;
        }

        /// <summary>
        /// The number of chunks (individual <see cref="ushort"/> arrays)
        /// in the buffer.
        /// </summary>
        public int nchunks { get { return chunks.Count; } }
        

        /// <summary>
        /// Add a chunk to the end of the buffer
        /// </summary>
        /// <param name="chunk"></param>
        public void pushChunk(ushort[] chunk)
        {
            chunks.Add(chunk);
            Count += chunk.Length;
        }

        /// <summary>
        /// Lookup is linear in the number of chunks, so random access over many chunks costs a scan
        /// per read.
        /// </summary>
        public ushort this[int index] 
        {
            get
            {
                // first locate the chunk containing the requested data
                var basei = 0;
                for(int i=0;i<chunks.Count;i++)
                {
                    if(index >= basei && index < basei+chunks[i].Length)
                        return chunks[i][index-basei];
                    basei += chunks[i].Length;
                }
                // Any index outside the total length, including a negative one, yields 0 instead
                // of throwing.
                return 0;
            }
            set => throw new NotSupportedException("The buffer is read-only");
        }

        public int Count { get; private set; }

        public bool IsReadOnly => true;

        public void Add(ushort item)
        {
            throw new NotSupportedException("The buffer is read-only");
        }

        public void Clear()
        {
            throw new NotSupportedException("The buffer is read-only");
        }

        public bool Contains(ushort item)
        {
            return IndexOf(item) >= 0;
        }

        /// <summary>
        /// The target array must hold Count elements from arrayIndex onward, or Array.CopyTo throws
        /// partway through.
        /// </summary>
        public void CopyTo(ushort[] array, int arrayIndex)
        {
            var offset = arrayIndex;
            foreach (var chunk in chunks)
            {
                chunk.CopyTo(array, offset);
                offset += chunk.Length;
            }
        }

        public IEnumerator<ushort> GetEnumerator()
        {
            foreach (var chunk in chunks)
            {
                foreach (var v in chunk)
                    yield return v;
            }
        }

        /// <summary>
        /// Returns the first match in flat order, since chunks are searched front to back.
        /// </summary>
        public int IndexOf(ushort item)
        {
            var basei = 0;
            foreach (var chunk in chunks)
            {
                var i = Array.IndexOf(chunk, item);
                if (i >= 0)
                    return basei + i;
                basei += chunk.Length;
            }
            return -1;
        }

        public void Insert(int index, ushort item)
        {
            throw new NotSupportedException("The buffer is read-only");
        }

        public bool Remove(ushort item)
        {
            throw new NotSupportedException("The buffer is read-only");
        }

        public void RemoveAt(int index)
        {
            throw new NotSupportedException("The buffer is read-only");
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
