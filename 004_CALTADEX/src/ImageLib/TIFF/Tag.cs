namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// The raw value is one of the array types or a string or a dictionary; the typed accessors
    /// below pick the form they need.
    /// </summary>
    public class Tag
    {
        public Tag(uint id, object value)
        {
            this.id = id;
            this.value = value;
        }

        public Tag(TagID id, object value)
        {
            this.id = (uint)id;
            this.value = value;
        }

        public uint id { get; }
        public object value { get; }

        public override string ToString()
        {
            // Prints the numeric ID and its TagID name, or the number again if the enum has no
            // member for it.
            return string.Format("{0} - {1}", id, (TagID)id);
        }
        
        /// <summary>
        /// The tag data value as an 8-bit array, if that is its type,
        /// or null for another array type.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public byte[] byteArrayValue { get { return value as byte[]; } }

        /// <summary>
        /// The tag data value as a 16-bit integer or array thereof, if that is its type,
        /// or null for another array type.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public UInt16[] wordArrayValue { get{ return value as ushort[]; } }

        /// <summary>
        /// The tag data value as a 32-bit integer or array thereof, if that is its type,
        /// or null for another array type.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public UInt32[] intArrayValue { get { return value as uint[]; } }

        /// <summary>
        /// The tag data value as a rational type, if it is so declared,
        /// or null for another array type.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public double[] realArrayValue { get { return value as double[]; } }

        // throws NotSupportedException if not an integer array
        public (Func<int, uint>, int) integerArray()
        {
            return integerArray(this.value);
        }
        /// <summary>
        /// Returns an element accessor plus length so callers can read byte, word and dword arrays
        /// through one path as uint.
        /// </summary>
        private static (Func<int,uint>,int) integerArray(Object array)
        {
            if(array is byte[] b)
            {
                return (new Func<int, uint>((int i) => b[i]), b.Length);
            } 
            else if(array is ushort[] u)
            {
                return (new Func<int, uint>((int i) => u[i]), u.Length);
            } 
            else if(array is uint[] n)
            {
                return (new Func<int, uint>((int i) => n[i]), n.Length);
            }
            else
                throw new NotSupportedException("unsupported array type");
        }

        /// <summary>
        /// The tag data value as a single integer, if possible, or an exception.
        /// </summary>
        /// <exception cref="TiffReadException"></exception>
        [System.Text.Json.Serialization.JsonIgnore]
        public UInt32 intValue{ get{
            // Only a one-element array counts as a single integer; longer arrays throw even if the
            // first value would do.
            var v = value as UInt16[];
            if(v?.Length == 1) return v[0];
            var v2 = value as UInt32[];
            if(v2?.Length == 1) return v2[0];
            var v3 = value as Byte[];
            if(v3?.Length == 1) return v3[0];
            throw new TiffReadException("Tag value is not a single integer");
        } }

        /// <summary>
        /// The tag data value as a string, if possible, or an exception
        /// </summary>
        /// <exception cref="TiffReadException"></exception>
        [System.Text.Json.Serialization.JsonIgnore]
        public string stringValue { get
            {
                if(value is String v) 
                    return v;
                throw new TiffReadException("Tag value is not a string");
            }
        }

        /// <summary>
        /// The tag data value as a single rational value, if possible, else an exception
        /// </summary>
        /// <exception cref="TiffReadException"></exception>
        [System.Text.Json.Serialization.JsonIgnore]
        public double rationalValue
        {
            get
            {
                // Integer arrays of length one are accepted too, since resolution tags may be
                // stored as plain integers.
                if(value is double[] v && v.Length == 1)
                    return v[0];
                if(value is UInt32[] v2 && v2.Length == 1)
                    return v2[0];
                if(value is UInt16[] v3 && v3.Length == 1)
                    return v3[0];
                if(value is byte[] v4 && v4.Length == 1)
                    return v4[0];
                throw new TiffReadException("Tag value is not a single number");
            }
        }

        /// <summary>
        /// Convenience method that looks in the specified collection (array, list, etc)
        /// of Tags for the input ID and returns the tag if found, or null if not.
        /// </summary>
        public static Tag? find(Tag[] tags, TagID id)
        {
            // The first tag with the ID wins if a list contains duplicates.
            return tags.FirstOrDefault((t) => t.id==(int)id);
        }
    }
}
