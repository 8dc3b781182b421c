/*
 * Reads and writes baseline TIFF files as Image objects made of Page records. Reading parses the
 * 8-byte header to pick a byte-order converter, then follows the IFD chain: readIFD loads each
 * directory raw, readPendingTagValues resolves its values, PageFromTags builds a Page, a
 * calibration is chosen from vendor tags, and readImageData decodes strips through an optional LZW
 * stream and horizontal predictor. Writing lays out pixel strips and strip tables first, then all
 * IFDs back to back, then out-of-line tag data whose pointers are patched afterwards, plus an
 * optional 32-byte hash. Both directions seek to absolute positions before each read or write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using System.Threading.Tasks;

using CALTADEX.ImageLib.TIFF.Internal;

namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// This class performs TIFF-specific I/O as well as writing the TIFFs.
    /// </summary>
    public static class IO
    {
        /// <summary>
        /// Max independent chunk size in bytes that we use to chop up strips.
        /// It should be a multiple of both 2 and 4, but not exceed 2^32.
        /// </summary>
        private const int maxChunkSize = 1 << 28;

        /// <summary>
        /// Field types whose data fits into the 4-byte offset field of an
        /// IFD entry.
        /// </summary>
        private static readonly TiffType[] tagTypesEncodableInCountField = {
            TiffType.dword,
            TiffType.word,
            TiffType.@byte,
            TiffType.signedshort,
            TiffType.signedbyte,
            TiffType.ascii,
            TiffType.undefine
        };

        /// <summary>
        /// TIFF readout data structure for pending IFD tags. Similar to Tag.
        /// </summary>
        private struct TiffTag
        {
            /// <summary>
            /// Tag number from the entry's first two bytes, widened to uint so it can be compared
            /// with cast TagID values.
            /// </summary>
            public uint id;
            public TiffType type;
            /// <summary>
            /// Raw last four bytes of the 12-byte entry, kept undecoded. They hold either the value
            /// itself or a file offset, which is decided later from the type and count.
            /// </summary>
            public byte[] offset;
            /// <summary>
            /// Number of values, not bytes. It is the entry's uint count cast to int, so a count
            /// above int.MaxValue turns negative and is rejected in readPendingTagValues.
            /// </summary>
            public int count;
        }

        /// <summary>
        /// One image file directory as stored: its raw entries plus the absolute position of the
        /// next directory. In read, a position of 0 ends the chain.
        /// </summary>
        private struct IFD
        {
            public uint nextDirectoryPosition { get; set; }
            public TiffTag[] tags { get; set; }
        }

        /// <summary>
        /// Decoding routes chosen by establishCompressionTechnique. Unknown covers every
        /// Compression/Predictor combination without a decoder. LzwHorizontalDiff also runs the
        /// predictor pass after the strips are read.
        /// </summary>
        private enum CompressionType {
            Unknown = 0,
            None = 1,
            Lzw = 2,
            LzwHorizontalDiff = 3
        };

        /// <summary>
        /// TIFF reader.
        /// </summary>
        /// <param name="path">
        /// Path to a TIFF file.
        /// </param>
        public static async Task<Image> read(string path)
        {
            // TIFF header: two byte-order bytes, the 16-bit version and the 32-bit offset of the
            // first IFD.
            byte[] header = new byte[8];
            var stream = File.OpenRead(path);
            IByteConversion byteOrder;

            try
            {
                // A file shorter than 8 bytes is rejected before any header field is decoded.
                int headerReadLength = await stream.ReadAsync(header, 0, 8);

                if(headerReadLength!=8) {
                    throw new TiffReadException(
                        "IncompleteHeader"
                    );
                }

                // Only the first byte is checked. 'M' selects big-endian MotorolaValues; anything
                // else, including 'I', falls back to little-endian IntelValues.
                if (header[0] == 'M') {
                    byteOrder = new MotorolaValues();
                } else {
                    byteOrder = new IntelValues();
                }

                // The version must decode to 42 under the chosen byte order. This check sits
                // outside the inner try, so its TiffReadException surfaces without being
                // rewrapped.
                validateTiffVersion(byteOrder.ToUInt16(header, 2));
                // Offset of the first IFD, which starts the directory chain walked below.
                uint nextDirectoryPosition = byteOrder.ToUInt32(header, 4);

                try
                {
                    List<Page> pages = new List<Page>();

                    // Each pass handles one directory and leaves nextDirectoryPosition at the
                    // following one. All positions are absolute, so the seeks made while reading
                    // tag values and pixels do not disturb the chain.
                    while (nextDirectoryPosition > 0)
                    {
                        // Read entire IFD into memory. This way we can quickly
                        // seek just once to the image data section below.
                        IFD thisIFD = await readIFD(
                            stream,
                            byteOrder, 
                            nextDirectoryPosition
                        );
                        nextDirectoryPosition = thisIFD.nextDirectoryPosition;

                        // Resolves out-of-line values by seeking to their offsets. It must run
                        // before PageFromTags and readImageData, because both work from the
                        // decoded Tag array.
                        Tag[] tags = await readPendingTagValues(
                            stream,
                            byteOrder, 
                            thisIFD.tags
                        );

                        // Pages are named by their 1-based index, so the third directory becomes
                        // "Channel 3". A lone page is renamed after the file further down.
                        Page page = TiffPage.PageFromTags(
                            "Channel " + (pages.Count+1),
                            tags
                        );

                        Tag odTag = Tag.find(tags, TagID.MelanieOD);

                        // GEL MD tags:
                        Tag gelFileTy = Tag.find(
                            tags,
                            TagID.MolecularDynamicsFileTag
                        );
                        Tag gelScale = Tag.find(
                            tags,
                            TagID.MolecularDynamicsScalePixel
                        );
                        // GEL MD tags (other):
                        Tag gelLin = Tag.find(
                            tags,
                            TagID.GreyResponseCurve
                        );
                        Tag gelUnits = Tag.find(
                            tags,
                            TagID.GreyResponseUnit
                        );

                        // Largest sample value for the page depth: 255 for 8 bits, 65535 for 16
                        // bits. The MolecularDynamicsCal branches below receive it.
                        int maxVal = (int)Math.Pow(
                            2, 
                            page.bitsPerSample
                        ) - 1;

                        // The first matching rule sets the calibration: a MelanieOD tag, then
                        // MolecularDynamicsFileTag 2 or 128 together with a scale tag, then a .gel
                        // extension, then a grey response curve. The first four rules apply only
                        // when Mode.ParseGEL is set; the curve branch runs when none of them
                        // matched.
                        if (Mode.ParseGEL && odTag!=null) {
                            // Melanie Request: Color Camera TIFFS.
                            byte[] cal = odTag.byteArrayValue;
                            page.calibration = MelanieCalibration.fromBytes(
                                cal,
                                byteOrder
                            );
                        } else if (
                            Mode.ParseGEL &&
                            gelFileTy!=null &&
                            gelScale!=null &&
                            gelFileTy.intValue == 2
                        ) {
                            // File tags 2 and 128 differ only in the boolean passed to
                            // MolecularDynamicsCal. Both pass the scale tag's rational value as
                            // the third argument.
                            page.calibration = new MolecularDynamicsCal(
                                maxVal,
                                true,
                                gelScale.rationalValue
                            );
                        } else if (
                            Mode.ParseGEL &&
                            gelFileTy!=null &&
                            gelScale!=null &&
                            gelFileTy.intValue == 128
                        ) {
                            page.calibration = new MolecularDynamicsCal(
                                maxVal, 
                                false,
                                gelScale.rationalValue
                            );
                        } else if (Mode.ParseGEL &&
                                    path.ToLower().EndsWith(".gel")) {
                            // Empirically derived formula (no grey lin).
                            page.calibration = new MolecularDynamicsCal(
                                maxVal, 
                                true,
                                2.3283971314147342e-5
                            );
                        } else {
                            // Linearity data is deprecated and ignorable, but
                            // linearity data is TIFFuncondenseable for GEL
                            // files. If we found GRC, bind it.
                            if (gelLin != null && gelUnits != null) {
                                // GreyResponseUnit u scales the curve by 10^-u. With u = 3 the
                                // multiplier is 0.001, so a stored entry of 1500 becomes 1.5.
                                uint u = gelUnits.intValue;
                                double multiplier = 1/(Math.Pow(10, u));

                                // The curve is accepted as a SHORT array or an integer array,
                                // checked in that order. With neither, responseCurve stays null,
                                // no LookupCal is bound, and the ZeroCal fallback below applies.
                                double[] responseCurve =
                                    gelLin.wordArrayValue!=null ?
                                        gelLin.wordArrayValue
                                            .Select(x => x * multiplier)
                                            .ToArray()
                                        : gelLin.intArrayValue != null ?
                                            gelLin.intArrayValue
                                                .Select(x => x * multiplier)
                                                .ToArray()
                                        :
                                            null;

                                if (responseCurve != null) {
                                    page.calibration = new LookupCal(responseCurve);
                                }
                            }
                        }

                        // Unknown
                        if (page.calibration == null) {
                            // Any page no rule calibrated gets a ZeroCal built from the same
                            // 2^bits − 1 maximum, so every page added to the list carries a
                            // calibration.
                            page.calibration = new ZeroCal(
                                (int)Math.Pow(2, page.bitsPerSample) - 1
                            );
                        }

                        // Pixels are read last for each page because readImageData needs the
                        // strip, size and compression tags decoded above.
                        page.pixels = await readImageData(
                            stream, 
                            byteOrder, 
                            tags
                        );

                        pages.Add(page);
                    }
                
                    // A single-page file takes its file name without extension in place of
                    // "Channel 1"; multi-page files keep their numbered names.
                    if(pages.Count==1){
                        pages[0].name = System.IO.Path.GetFileNameWithoutExtension(path);
                    }

                    stream.Close();

                    // The hash check runs against the first page and the file path, and its result
                    // is stored on the returned Image.
                    return new Image(
                        "TIFF", 
                        path, 
                        pages.ToArray(),
                        CALTADEX.ImageLib.Mimera.MimeraHash.verify(
                            pages[0],
                            path
                        )
                    );
                }
                catch(Exception e)
                {
                    // Any failure while walking directories is rethrown as TiffReadException with
                    // the original as the inner exception. This covers tag decoding, calibration,
                    // pixel reading and hash checking.
                    throw new TiffReadException(
                        e.Message,
                        e
                    );
                }
            }
            finally
            {
                // Releases the file on every path, including header and version failures, which
                // are thrown outside the inner catch.
                if(stream!=null) stream.Dispose();
            }
        }

        /// <summary>
        /// Per-page layout recorded while write emits pixel data: the absolute offset and byte
        /// length of each strip, plus where the two strip tables were written, so the IFD pass can
        /// point at them.
        /// </summary>
        private class StripInfo
        {
            public List<long> stripOffset { get; } = new List<long>();
            public long stripOffsetArrayPos { get; set; }
            public List<long> stripByteCount { get; } = new List<long>();
            public long stripByteCountArrayPos { get; set; }
            public long rowsPerStrip { get; set; }
        }

        /// <summary>
        /// An IFD value written outside its entry. pointerPosition is the entry's 4-byte value
        /// field to patch, data is written after all IFDs, and dataPosition records where that data
        /// landed (-1 until then).
        /// </summary>
        private class DeferredWrite
        {
            public long pointerPosition { get; set; }
            public long dataPosition { get; set; }
            public object data { get; set; }
        }

        /// <summary>
        /// Image geometry shared with wholeImageByteCount, which acts as the strip-size getter when
        /// a file has no StripByteCounts tag.
        /// </summary>
        private sealed class ReadContext
        {
            public uint imageWidth;
            public uint imageHeight;
            public uint pixelStride;

            /// <summary>
            /// Takes a strip index only to fit the Func&lt;int, uint&gt; getter shape, and returns
            /// the whole-image size. For example, 100 × 50 pixels at a 2-byte stride gives 10,000
            /// bytes, matching the single strip assumed in that case.
            /// </summary>
            internal uint wholeImageByteCount(int strip) {
                return imageWidth * imageHeight * pixelStride;
            }
        }

        /// <summary>
        /// Writes an Image as an uncompressed TIFF in the machine's native byte order. The layout
        /// is built in passes: pixel strips and strip tables for every page, then the IFDs back to
        /// back, then deferred tag data with back-patched pointers, then an optional hash. Pages
        /// held in a ChunkedPixelBuffer are refused before any bytes are written.
        /// </summary>
        public static async Task write(Image image, string path)
        {
            using var dest = File.Open(
                path,
                FileMode.Create, 
                FileAccess.ReadWrite
            );

            // Both helpers write through BitConverter, so they use native byte order. The header
            // marks the file with that same order, keeping every integer in the file consistent
            // with it.
            async Task writeLong(uint x) {
                await dest.WriteAsync(BitConverter.GetBytes(x));
            }
            Func<ushort, Task> writeShort = async (ushort x) => {
                await dest.WriteAsync(BitConverter.GetBytes(x));
            };

            if (image.page.Any(p => p.pixels is ChunkedPixelBuffer)) {
                throw new NotSupportedException();
            }

            // Write out header.
            await dest.WriteAsync(new byte[]{
                (byte)(BitConverter.IsLittleEndian ? 'I' : 'M'),
                (byte)(BitConverter.IsLittleEndian ? 'I' : 'M')
            });
            // The 'II' or 'MM' pair has just been written from BitConverter.IsLittleEndian. 42 is
            // the version number that validateTiffVersion requires on reading.
            await writeShort(42);
            // Position of the first-IFD offset. It is written as 0 now and patched once the pixel
            // data has been laid out and the IFD start is known.
            long firstIFDMarkerPos = dest.Position;
            await writeLong(0);

            // Store deferred pointer writes.
            var deferredWrites = new List<DeferredWrite>();
            // Write various pages
            var pageLocations = Enumerable.Range(0, image.page.Length).Select(
                _ => new StripInfo()).ToArray();

            // Write out pixel data for all pages.
            for(int pagei = 0; pagei<image.page.Length; pagei++) {
                Page page = image.page[pagei];

                // Break strip data down into large chunks.
                pageLocations[pagei].rowsPerStrip = Math.Max(1, page.height / 64);
                // Strips hold height/64 rows, with a minimum of 1, so a 1000-row page gets 15 rows
                // per strip. At 500 pixels wide, 1 sample and 16 bits, a strip is 500 × 15 × 1 × 2
                // = 15,000 bytes, or 7,500 samples.
                int baseStripLen = (int)(
                    page.width * 
                    pageLocations[pagei].rowsPerStrip * 
                    page.samplesPerPixel * 
                    (page.bitsPerSample / 8)
                );
                // stripStride counts samples, not bytes. It advances i through page.pixels, while
                // len is measured in bytes.
                int stripStride = (int)(
                    page.width * 
                    pageLocations[pagei].rowsPerStrip * 
                    page.samplesPerPixel
                );

                // Store strip data at this location.
                byte[] buf = new byte[baseStripLen];
                // 8-bit samples are narrowed to one byte each. For deeper samples, the else branch
                // writes two native-order bytes per sample.
                if(page.bitsPerSample == 8) {
                    // Each strip records its file offset and length before its bytes go out. buf
                    // is reused, and only its first len bytes are written.
                    for(int i = 0; i<page.pixels.Count; ) {
                        int len = Math.Min(
                            baseStripLen, 
                            page.pixels.Count - i
                        );
                        pageLocations[pagei].stripOffset.Add(
                            dest.Position
                        );
                        pageLocations[pagei].stripByteCount.Add(
                            len
                        );
                        for(int k = 0; k<len; k++) {
                            buf[k] = (byte)page.pixels[k+i];
                        }
                        await dest.WriteAsync(buf, 0, len);
                        i += stripStride;
                    }
                } else {
                    // Continuing the example, 500,000 samples give 67 strips. The last starts at
                    // sample 495,000 and its len is capped at (500,000 − 495,000) × 2 = 10,000
                    // bytes.
                    for(int i = 0; i<page.pixels.Count; ) {
                        int len = Math.Min(
                            baseStripLen, 
                            (page.pixels.Count - i)*2
                        );
                        pageLocations[pagei].stripOffset.Add(
                            dest.Position
                        );
                        pageLocations[pagei].stripByteCount.Add(
                            len
                        );
                        // Converts the byte length back to a sample count: a 10,000-byte final
                        // strip copies 5,000 samples, low byte first on a little-endian machine.
                        int pixlen = len/2;
                        for(int k = 0; k<pixlen; k++) {
                            byte[] b = BitConverter.GetBytes(
                                page.pixels[k+i]
                            );
                            buf[k*2]   = b[0];
                            buf[k*2+1] = b[1];
                        }
                        await dest.WriteAsync(buf, 0, len);
                        i += stripStride;
                    }
                }

                // The strip tables follow the page's pixel data, byte counts first and then
                // offsets, each as 32-bit values. Their start positions are kept for the
                // StripByteCounts and StripOffsets entries.
                pageLocations[pagei].stripByteCountArrayPos=dest.Position;
                foreach(long sz in pageLocations[pagei].stripByteCount){
                    await writeLong((uint)sz);
                }
                pageLocations[pagei].stripOffsetArrayPos=dest.Position;
                foreach(long x in pageLocations[pagei].stripOffset){
                    await writeLong((uint)x);
                }
            }

            // All pixel data and tables are now written, so the IFDs start here. The header
            // placeholder is patched with this position, and the stream returns to write the first
            // IFD.
            long startOfIFDs = dest.Position;
            dest.Position = firstIFDMarkerPos;
            await writeLong((uint)startOfIFDs);
            dest.Position = startOfIFDs;


            // Writes the 8-byte entry head and a zero placeholder in the value field, and queues
            // val for the deferred pass. Only ASCII, BYTE and RATIONAL are accepted. The returned
            // record lets a caller find later where its data was placed.
            async Task<DeferredWrite> deferWrite(
                TagID id,
                TiffType typ, 
                uint count, 
                object val
            )
            {
                await writeShort((ushort)id);
                await writeShort((ushort)typ);
                await writeLong(count);
                if(typ == TiffType.ascii ||
                    typ == TiffType.@byte ||
                    typ == TiffType.rational)
                {
                    var def = new DeferredWrite {
                        dataPosition = -1,
                        pointerPosition = dest.Position,
                        data = val
                    };
                    deferredWrites.Add(def);
                    await writeLong(0u);
                    return def;
                }
                throw new NotSupportedException("Undeferrable type");
            }

            // Strings of up to four characters go inline, zero-padded to the four-byte field, so
            // "N/A" is stored as its three bytes plus one zero. Longer strings are deferred. In
            // both cases the count written is the character length.
            async Task writeAscii(TagID id, string ascii) {
                if (ascii.Length <= 4) {
                    // Four bytes or less stand in the entry itself.
                    await writeShort((ushort)id);
                    await writeShort((ushort)TiffType.ascii);
                    await writeLong((uint)ascii.Length);
                    byte[] inline = new byte[4];
                    Encoding.ASCII.GetBytes(ascii, 0, ascii.Length, inline, 0);
                    await dest.WriteAsync(inline);
                    return;
                }
                await deferWrite(
                    id,
                    TiffType.ascii,
                    (uint)ascii.Length,
                    ascii
                );
            }

            // Writes one inline entry. SHORT values are widened to fill the four-byte field, and
            // LONG values fill it exactly. assertType demands the exact boxed type, which is why
            // callers cast values such as (uint)page.width; a plain int would throw.
            async Task write(TagID id, TiffType typ, uint count, object val) {
                await writeShort((ushort)id);
                await writeShort((ushort)typ);
                await writeLong(count);
                if (typ == TiffType.word) {
                    assertType(val, typeof(ushort));
                    await writeLong((ushort)val);
                } else if (typ == TiffType.dword) {
                    assertType(val, typeof(uint));
                    await writeLong((uint)val);
                } else {
                    throw new NotSupportedException("Bad type");
                }
            }

            // Returns the fallback if fn throws for any reason, such as a missing metadata key.
            // This lets PhotometricInterpretation default to 0.
            static T valueOr<T>(Func<T> fn, T fallback) {
                try { return fn(); }
                catch { return fallback; }
            }

            // Slot reserved for the hash. It is set only while writing page 0, and only when that
            // page carries hash metadata. It is read after all deferred data is placed.
            DeferredWrite deferredHash = null;
            for(int pagei = 0; pagei<image.page.Length; pagei++) {
                Page page = image.page[pagei];
                StripInfo locs = pageLocations[pagei];

                // Get required tags.
                string photoKey = ((int)TagID.PhotometricInterpretation).ToString() ?? "";
                // Metadata keys are tag numbers in decimal text. A ushort[] value yields its first
                // element; any other value type, an empty array or a missing entry gives 0.
                ushort photo = valueOr(
                    () => page.metadata[photoKey] switch {
                        ushort[] a => a[0],
                        _ => (ushort)0,
                    },
                    (ushort)0);

                // Optional tags are detected by metadata key. Each one present adds one to the
                // entry count and is written further down.
                bool gotMelanieOD       = page.metadata.ContainsKey("36864");
                bool gotMdFileTag       = page.metadata.ContainsKey(
                    "33445"
                );
                bool gotMdScaleTag      = page.metadata.ContainsKey(
                    "33446"
                );
                bool gotMdPrepDateTag   = page.metadata.ContainsKey(
                    "33450"
                );
                bool gotMdPrepTimeTag   = page.metadata.ContainsKey(
                    "33451"
                );
                bool gotMdUnitsTag      = page.metadata.ContainsKey(
                    "33452"
                );
                // The hash tag is emitted only for the first page, so later pages never count or
                // write it.
                bool gotMimeraHashTag   = (
                    (pagei == 0) && page.metadata.ContainsKey(
                        "" + ((int)TagID.MimeraHash).ToString()
                    )
                );
                // The count must equal the entries actually written: 20 unconditional ones
                // (ImageWidth through ImageDescription) plus one per optional flag. A page with
                // the file and scale tags, for example, gets 22.
                ushort entryCount = (ushort)(
                    20 + // Mandatory tags
                    (gotMelanieOD       ? 1 : 0) +
                    (gotMdFileTag       ? 1 : 0) +
                    (gotMdScaleTag      ? 1 : 0) +
                    (gotMdPrepDateTag   ? 1 : 0) +
                    (gotMdPrepTimeTag   ? 1 : 0) +
                    (gotMdUnitsTag      ? 1 : 0) +
                    (gotMimeraHashTag   ? 1 : 0)
                );

                await writeShort(entryCount);
                await write(
                    TagID.ImageWidth,
                    TiffType.dword,
                    1,
                    (uint)page.width
                );
                await write(
                    TagID.ImageLength,
                    TiffType.dword,
                    1,
                    (uint)page.height
                );
                await write(
                    TagID.BitsPerSample,
                    TiffType.word,
                    1,
                    (ushort)page.bitsPerSample
                );
                await write(
                    TagID.Compression,
                    TiffType.word,
                    1,
                    (ushort)1
                );
                await write(
                    TagID.PhotometricInterpretation,
                    TiffType.word,
                    1,
                    photo
                );
                await write(
                    TagID.RowsPerStrip,
                    TiffType.dword,
                    1,
                    (uint)locs.rowsPerStrip
                );
                // With one strip, the entry holds that strip's byte count itself. With more, it
                // holds the position of the table written after the pixel data. StripOffsets below
                // follows the same rule.
                await write(
                    TagID.StripByteCounts,
                    TiffType.dword,
                    (uint)locs.stripByteCount.Count,
                    locs.stripByteCount.Count == 1 ? (uint)locs.stripByteCount[0] : (uint)locs.stripByteCountArrayPos
                );
                await write(
                    TagID.StripOffsets,
                    TiffType.dword,
                    (uint)locs.stripOffset.Count,
                    locs.stripOffset.Count == 1 ? (uint)locs.stripOffset[0] : (uint)locs.stripOffsetArrayPos
                );
                await write(
                    TagID.SamplesPerPixel,
                    TiffType.word,
                    1,
                    (ushort)page.samplesPerPixel
                );
                // The caller can specify a desired output SampleFormat via
                // a page metadata field. Defaults to 1 if not specified.
                await write( 
                    TagID.SampleFormat,
                    TiffType.word,
                    1,
                    (ushort)(
                        !page.metadata.ContainsKey("339") ? 1 : 
                        ((ushort[])page.metadata["339"])[0]
                    )
                );
                // Min and Max scan every pixel and are cast to ushort, then recorded as SHORT
                // values.
                await write(
                    TagID.MinSampleValue,
                    TiffType.word,
                    1,
                    (ushort)page.pixels.Min()
                );
                await write(
                    TagID.MaxSampleValue,
                    TiffType.word,
                    1,
                    (ushort)page.pixels.Max()
                );

                // Existing edit history is kept, and a new line stamped with today's short date is
                // appended. The two are separated by Environment.NewLine only when there was
                // earlier text.
                string editString =
                    page.metadata.ContainsKey(
                        ((int)TagID.TL_ED_HISTORY).ToString()
                    ) ? (
                        page.metadata[
                            ((int)TagID.TL_ED_HISTORY).ToString()
                        ] as string
                    ) : "";
                if (editString.Length > 0) {
                    editString += Environment.NewLine;
                }
                editString +=
                    "Edited by DALNOVO Image Editor " +
                    $"on {DateTime.Now.ToShortDateString()}";
                await writeAscii(
                    TagID.TL_ED_HISTORY,
                    editString
                );
                // The "yyyy:MM:dd HH:mm:ss" text is longer than four characters, so writeAscii
                // sends it through deferWrite.
                await writeAscii(
                    TagID.DateTime,
                    DateTime.Now.ToString("yyyy:MM:dd HH:mm:ss")
                );
                // Resolutions are deferred RATIONALs. The metadata double, or 100.0 when absent,
                // is split into numerator and denominator by fractionalize during the deferred
                // pass, so 100.0 becomes 100/1.
                await deferWrite(
                    TagID.XResolution,
                    TiffType.rational,
                    1,
                    (double)(
                        page.metadata.ContainsKey("282") ? 
                            ((double[])page.metadata["282"])[0]
                            : 100.0
                    )
                );
                await deferWrite(
                    TagID.YResolution,
                    TiffType.rational,
                    1,
                    (double)(
                        page.metadata.ContainsKey("283") ? 
                            ((double[])page.metadata["283"])[0]
                            : 100.0
                    )
                );
                // Make, Model and Software fall back to "N/A" when absent and cast the stored
                // value to string directly. ImageDescription uses an as-cast instead, so it also
                // falls back when the stored value is not a string.
                await writeAscii(
                    TagID.Make,
                    page.metadata.ContainsKey("271") ?
                        (string)page.metadata["271"] : "N/A"
                );
                await writeAscii(
                    TagID.Model,
                    page.metadata.ContainsKey("272") ?
                        (string)page.metadata["272"] : "N/A"
                );
                await writeAscii(
                    TagID.Software,
                    page.metadata.ContainsKey("305") ?
                        (string)page.metadata["305"] : "N/A"
                );
                await writeAscii(
                    TagID.ImageDescription,
                    page.metadata.ContainsKey("270") ?
                        page.metadata["270"] as string ?? "N/A" : "N/A"
                );

                // Optional vendor entries: the file tag is an inline LONG, the scale tag is a
                // deferred RATIONAL, and the date, time and units strings go through writeAscii.
                if (gotMdFileTag) {
                    await write(
                        TagID.MolecularDynamicsFileTag,
                        TiffType.dword,
                        1,
                        ((uint[])page.metadata["33445"])[0]
                    );
                }
                if (gotMdScaleTag) {
                    await deferWrite(
                        TagID.MolecularDynamicsScalePixel,
                        TiffType.rational,
                        1,
                        ((double[])page.metadata["33446"])[0]
                    );
                }
                if (gotMdPrepDateTag) {
                    await writeAscii(
                        TagID.MolecularDynamicsPreparationDate,
                        page.metadata["33450"] as string
                    );
                }
                if (gotMdPrepTimeTag) {
                    await writeAscii(
                        TagID.MolecularDynamicsPreparationTime,
                        page.metadata["33451"] as string
                    );
                }
                if (gotMdUnitsTag) {
                    await writeAscii(
                        TagID.MolecularDynamicsFileUnits,
                        page.metadata["33452"] as string
                    );
                }

                // The OD block is written verbatim as a BYTE array whose count is its length.
                if (gotMelanieOD) {
                    byte[] od = page.metadata["36864"] as byte[];
                    await deferWrite(
                        TagID.MelanieOD,
                        TiffType.@byte,
                        (uint)od.Length,
                        od
                    );
                }

                // Reserves 32 zero bytes for the hash. They are still zero when the hash is
                // computed over the finished file, and are then overwritten with the result.
                if (gotMimeraHashTag) {
                    deferredHash = await deferWrite(
                        TagID.MimeraHash,
                        TiffType.@byte,
                        32,
                        new byte[32]
                    );
                }

                // Next-IFD pointer. IFDs are written back to back, so the next one begins right
                // after these 4 bytes; the last page writes 0 to end the chain.
                await writeLong(
                    (pagei == image.page.Length-1) ? 0 : 
                        (uint)(dest.Position + 4)
                );
            }

            // Deferred data goes after the last IFD, in queue order. For each item, the current
            // end position is patched into its entry's value field, then the stream returns to the
            // end to write the data.
            foreach(DeferredWrite deferred in deferredWrites) {
                long actualPos = dest.Position;
                dest.Position = deferred.pointerPosition;
                await writeLong((uint)actualPos);
                dest.Position = actualPos;
                deferred.dataPosition = actualPos;

                switch(deferred.data){
                case byte[] b:
                    await dest.WriteAsync(b, 0, b.Length);
                    break;
                case string a:
                    byte[] bb = Encoding.ASCII.GetBytes(a);
                    await dest.WriteAsync(bb, 0, bb.Length);
                    break;
                // A RATIONAL is written as two LONGs from fractionalize; 2.5, for example, becomes
                // 1,000,000 and 400,000.
                case double d:
                    (var num, var denom) = fractionalize(d);
                    await writeLong(num);
                    await writeLong(denom);
                    break;
                default: throw new NotSupportedException("Unsupported deferral");
                }
            }

            // The hash is written only when the page-0 slot exists and the source Image was marked
            // Verified. Otherwise the slot keeps its zeros.
            if (
                deferredHash != null && 
                image.cyverification ==
                    CALTADEX.ImageLib.Mimera.MimeraHash.Verification.Verified
            ) {
                // Our current synchronous hash algorithm works on an in-memory
                // buffer, so clear out the stream so we can map it in for
                // hashing.
                dest.Flush();
                // The hash function receives the stream rewound to 0. The 32 bytes it returns
                // replace the placeholder at the recorded data position.
                dest.Position = 0;
                byte[] hash = CALTADEX.ImageLib.Mimera.MimeraHash.hash(dest);
                dest.Position = deferredHash.dataPosition;
                await dest.WriteAsync(hash, 0, 32);
            }

            dest.Flush();
            dest.Close();
        }

        /// <summary>
        /// Whole numbers map to n/1, so 72 gives (72, 1). Other values use numerator 1,000,000 and
        /// denominator 1e6/d truncated: 2.5 gives (1,000,000, 400,000). When that denominator would
        /// exceed uint.MaxValue, the numerator drops to 100: for 2e-5, 1e6/2e-5 = 5e10, so the
        /// result is (100, 5,000,000).
        /// </summary>
        public static (uint, uint) fractionalize(double dValue) {
            if((dValue % 1) == 0) {
                return ((uint)dValue, 1);
            }

            double both = 1e6 / dValue;
            if(both > uint.MaxValue) {
                return (100, (uint)(100.0 / dValue));
            }

            return (1000000, (uint)both);
        }

        /// <summary>
        /// Requires an exact runtime type match. A convertible value, such as a boxed int where
        /// ushort is wanted, fails with ApplicationException.
        /// </summary>
        private static void assertType(object val, Type type) {
            if (val.GetType() != type) {
                throw new ApplicationException($"Unexpected type: wanted {type.Name}, got {val.GetType().Name}");
            }
        }

        /// <summary>
        /// Seeks to the directory and reads its 2-byte entry count, then that many 12-byte entries
        /// (id, type, count, value field), then the 4-byte next offset. No values are resolved
        /// here.
        /// </summary>
        private static async Task<IFD> readIFD(
            Stream stream,
            IByteConversion byteOrder,
            uint ifdPosition
        )
        {
            stream.Position = ifdPosition;
            List<TiffTag> tagsPending = new List<TiffTag>();

            ushort entryCount = byteOrder.ToUInt16(
                await getBytes(stream, 2), 0
            );

            int tagIndex = 0;
            while (tagIndex < entryCount)
            {
                byte[] buffer = await getBytes(stream, 12);

                ushort tagId = byteOrder.ToUInt16(buffer, 0);
                TiffType tagTiffType = (TiffType)byteOrder.ToUInt16(
                    buffer, 2
                );
                uint tagCount = byteOrder.ToUInt32(buffer, 4);

                tagsPending.Add(
                    new TiffTag {
                        id = tagId,
                        type = tagTiffType,
                        count = (int)tagCount,
                        offset = new byte[] {
                            buffer[8],
                            buffer[9],
                            buffer[10],
                            buffer[11]
                        }
                    }
                );
                ++tagIndex;
            }

            uint nextDirectoryPosition = byteOrder.ToUInt32(await getBytes(stream, 4), 0);

            return new IFD {
                nextDirectoryPosition = nextDirectoryPosition,
                tags = tagsPending.ToArray()
            };
        }

        /// <summary>
        /// Only classic TIFF (42) is accepted. 43, the BigTIFF marker, gets its own message.
        /// </summary>
        private static void validateTiffVersion(ushort v) {
            if(v == 43) {
                throw new TiffReadException("BigTIFF not yet supported");
            }

            if (v != 42) {
                throw new TiffReadException(
                    $"Unsupported version: {(int)v}"
                );
            }
        }

        /// <summary>
        /// Sums the bit depths of the trailing extraSamplesPerPixel samples and rounds up to whole
        /// bytes. With depths [8, 8, 8, 8], 4 samples and 1 extra sample, only index 3 is added,
        /// giving (8 + 7) / 8 = 1. With no extra samples the loop is empty and the result is 0.
        /// </summary>
        private static uint calculateExtraBytesPerPixel(
            ushort[] bitsPerPixelPerSample,
            uint samplesPerPixel,
            uint extraSamplesPerPixel
        ) {
            uint extraSampleValue = 0;
            for(uint i = samplesPerPixel - extraSamplesPerPixel;
                i < samplesPerPixel;
                ++i)
            {
                extraSampleValue += bitsPerPixelPerSample[i];
            }

            return (extraSampleValue + 7) / 8;
        }

        /// <summary>
        /// Reads up to n bytes at the current position into a fresh buffer with one ReadAsync call,
        /// advancing the stream.
        /// </summary>
        private static async Task<byte[]> getBytes(Stream s, int n) {
            byte[] buf = new byte[n];
            await s.ReadAsync(buf, 0, n);
            return buf;
        }

        /// <summary>
        /// Same as getBytes, after first seeking to the absolute position pos.
        /// </summary>
        private static async Task<byte[]> getBytesAt(
            Stream s,
            long pos,
            int n
        ) {
            s.Position = pos;
            byte[] buf = new byte[n];
            await s.ReadAsync(buf, 0, n);
            return buf;
        }

        /// <summary>
        /// 1 = BYTE An 8-bit unsigned integer.
        /// 2 = ASCII An 8-bit byte that contains a 7-bit ASCII code;
        ///             the last byte must be zero.
        /// 3 = SHORT A 16-bit (2-byte) unsigned integer.
        /// 4 = LONG A 32-bit (4-byte) unsigned integer.
        /// 5 = RATIONAL Two LONGs: the first represents
        ///     the numerator of a fraction; the second, the denominator.
        ///     http://avisynth.nl/images/BigTiff.pdf
        /// </summary>
        private static object tagValueFromBytes(
            IByteConversion byteOrder,
            TiffTag t,
            byte[] bytes
        ) {
            // The caller must supply at least count × type size bytes. Surplus bytes are allowed,
            // as with the MelanieOD block read to the end of the file.
            if (bytes.Length < (t.count * TiffTypeSize.forType(t.type))) {
                throw new TiffReadException(
                    "Tag data inconsistency - unexpected data length"
                );
            }

            switch (t.type) {
            case TiffType.@byte: {
                // XML:
                if (t.id == 700) {
                    // BYTE data under tag 700 is handed to parseXML and returned as a dictionary
                    // rather than raw bytes.
                    return parseXML(bytes);
                }
                // UCS-2:
                if (t.id > 40090 && t.id < 40096) {
                    // Ids 40091 through 40095 are decoded as UTF-16LE text by parseUCS2.
                    return parseUCS2(bytes);
                }

                return bytes;
            }
            case TiffType.ascii:
                // A trailing zero terminator is dropped; strings stored without one keep all their
                // bytes.
                return Encoding.ASCII.GetString(
                    bytes,
                    0,
                    (bytes.Last() == 0) ? (bytes.Length - 1) : bytes.Length
                );
            // SHORT and LONG arrays are decoded element by element through byteOrder, at 2- and
            // 4-byte strides.
            case TiffType.word: {
                ushort[] wordArray = new ushort[t.count];
                for (int a = 0; a < t.count; a++) {
                    wordArray[a] = byteOrder.ToUInt16(bytes, a * 2);
                }

                return wordArray;
            }
            case TiffType.dword: {
                uint[] longWordArray = new uint[t.count];
                for (int a = 0; a < t.count; a++) {
                    longWordArray[a] = byteOrder.ToUInt32(bytes, a * 4);
                }

                return longWordArray;
            }
            // Each RATIONAL is 8 bytes, read as two signed 32-bit values and divided as doubles,
            // so 1/3 becomes 0.333…. A zero denominator follows double division.
            case TiffType.rational: {
                double[] res = new double[t.count];
                for (int i = 0; i < t.count; ++i)
                {
                    int num = byteOrder.ToInt32(bytes, i * 8);
                    int denom = byteOrder.ToInt32(bytes, i * 8 + 4);
                    res[i] = (double)num / (double)denom;
                }
                return res;
            }
            case TiffType.undefine:
                return bytes;
            // Other types are not decoded; the tag gets a placeholder string naming the type.
            default:
                return $"[unsupported field data type ({t.type})]";
            }
        }

        private static string parseUCS2(byte[] bytes) {
            // NOTE: This code doesn't need IByteConversion because these
            // fields are UTF-16LE in either byte order of file.
            return Encoding.Unicode.GetString(bytes);
        }

        /// <summary>
        /// Flattens the document to its leaf elements, keyed by local name and valued by their
        /// text. Repeated names get numeric suffixes, so three &lt;Name&gt; leaves become Name,
        /// Name2 and Name3.
        /// </summary>
        private static IDictionary<string, object> parseXML(byte[] bytes) {
            var xml_node = XElement.Parse(Encoding.UTF8.GetString(bytes));
            var dict = new Dictionary<string, object>();
            foreach(var x in
                xml_node.Descendants().Where(x => x.HasElements == false)
            ) {
                var key = x.Name.LocalName;
                string k = key;
                int kc = 2;
                while (dict.ContainsKey(k)) {
                    k = key + kc++;

                }
                dict.Add(k, x.Value);
            }
            return dict;
        }

        /// <summary>
        /// Turns raw entries into Tag values in entry order, skipping entries with count 0. Values
        /// of at most four bytes in an inline-capable type come from the entry itself; all others
        /// are checked against the file length and read from their offset.
        /// </summary>
        private static async Task<Tag[]> readPendingTagValues(
            Stream stream,
            IByteConversion byteOrder,
            IEnumerable<TiffTag> pending
        )
        {
            var tags = new List<Tag>();
            foreach(var pt in pending) {

                // Bail immediately on 0 count tags, but it's ok to do
                // this since we counted the data field and output the
                // pointed-to data from the IFD read earlier.
                if(pt.count == 0) continue;

                // Melanie tag:
                if (pt.id == (uint)TagID.MelanieOD && pt.count == 1) {
                    // A MelanieOD entry with count 1 is read from its offset to the end of the
                    // file, not by count. tagValueFromBytes accepts the extra bytes.
                    int odDataSize = (int)(
                        stream.Length - byteOrder.ToUInt32(pt.offset, 0)
                    );
                    byte[] odDataBytes = await getBytesAt(
                        stream, byteOrder.ToUInt32(pt.offset, 0), odDataSize
                    );
                    tags.Add(
                        new Tag(
                            pt.id, 
                            tagValueFromBytes(byteOrder, pt, odDataBytes)
                        )
                    );
                    continue;
                }

                // The byte size is computed in long, so a large count times type size cannot wrap.
                // Negative counts and sizes above int.MaxValue are rejected.
                long tagByteLength = (
                    (long)TiffTypeSize.forType(pt.type) * pt.count
                );
                if (pt.count < 0 ||
                    tagByteLength < 0 ||
                    tagByteLength > int.MaxValue) {
                    throw new TiffReadException(
                        "Tag data inconsistency - unexpected data length"
                    );
                }
                int tagBytesCount = (int)tagByteLength;

                bool is_data_4_bytes_or_less = (
                    tagTypesEncodableInCountField.Contains(pt.type) &&
                        tagBytesCount <= 4
                );

                byte[] tagBytes;
                uint offsetAsInt = byteOrder.ToUInt32(pt.offset, 0);
                if (is_data_4_bytes_or_less) {
                    // Inline values are the leading tagBytesCount bytes of the value field; one
                    // SHORT, for example, uses offset[0..2].
                    tagBytes = pt.offset[..tagBytesCount];
                } else {
                    // Out-of-line data must end within the file. An offset of 100 with 50 bytes in
                    // a 120-byte file is rejected.
                    if ((long)offsetAsInt + tagBytesCount > stream.Length) {
                        throw new TiffReadException(
                            "Tag data inconsistency - data beyond end of file"
                        );
                    }
                    tagBytes = await getBytesAt(
                        stream, offsetAsInt, tagBytesCount
                    );
                }

                tags.Add(
                    new Tag(
                        pt.id, 
                        tagValueFromBytes(
                            byteOrder, 
                            pt,
                            tagBytes
                        )
                    )
                );

                // A hash entry also gets a companion MimeraHashLocation tag holding its value
                // field read as a uint.
                if(pt.id == (uint)TagID.MimeraHash) {// Mimera
                    tags.Add(
                        new Tag(
                            TagID.MimeraHashLocation, 
                            offsetAsInt
                        )
                    );
                }
            }
            return tags.ToArray();
        }

        /// <summary>
        /// Decodes every strip of one page into 16-bit samples. Strips are read in order, each
        /// through a decompressor stream, in chunks of at most maxChunkSize bytes. Samples go into
        /// one ushort array or, if that cannot be allocated, into a ChunkedPixelBuffer. Depths
        /// above 8 bits take two bytes per sample; others take one.
        /// </summary>
        internal static async Task<IList<ushort>> readImageData(
            Stream stream,
            IByteConversion byteOrder,
            Tag[] tags
        ) {
            var ctx = new ReadContext();

            ushort bitsPerSample = Tag.find(
                tags,
                TagID.BitsPerSample
            ).wordArrayValue[0];

            // Any depth up to 8 bits takes one byte per sample and anything deeper takes two, so
            // pixelStride for 3 samples at 16 bits is 6 bytes.
            uint bytesPerSample = bitsPerSample > 8 ? (uint)2 : 1;
            uint samplesPerPixel =
                Tag.find(tags, TagID.SamplesPerPixel)?.intValue ?? 1;
            ctx.pixelStride = bytesPerSample * samplesPerPixel;

            ctx.imageWidth  = Tag.find(tags, TagID.ImageWidth).intValue;
            ctx.imageHeight = Tag.find(tags, TagID.ImageLength).intValue;

            ushort[] BitsPerSampleArr = Tag.find(
                tags,
                TagID.BitsPerSample
            ).wordArrayValue;

            uint extraSamplesPerPixel =
                Tag.find(tags, TagID.ExtraSamples)?.intValue ?? 0;
            // Any extra sample with a nonzero depth makes this result positive, so such images are
            // refused here.
            if (calculateExtraBytesPerPixel(
                BitsPerSampleArr,
                samplesPerPixel,
                extraSamplesPerPixel
            ) > 0) {
                throw new NotImplementedException(
                    "extra bytes per pixel not implemented"
                );
            }

            // Lock in decompression module
            CompressionType ct = establishCompressionTechnique(tags);
            // Unknown compression maps to no decoder. Uncompressed data is read straight from the
            // file stream.
            Func<Stream, Stream> deco = ct switch {
                CompressionType.Lzw or CompressionType.LzwHorizontalDiff =>
                    a => new LZW(a),
                CompressionType.None =>
                    passThrough,
                _ => null
            };

            Tag planarness = Tag.find(tags, TagID.PlanarConfiguration);
            // Only chunky layout is supported: PlanarConfiguration 1, or no tag at all. Tiled
            // images are refused just below.
            if(planarness!=null && planarness.intValue!=1) {
                throw new TiffReadException(
                    "Unsupported Planar Config"
                );
            }

            if(Tag.find(tags, TagID.TileWidth)!=null) {
                throw new NotSupportedException(
                    "Tiled tiffs not working yet"
                );
            }

            // integerArray yields a getter by strip index plus a count. Only the getter is used
            // for offsets; the byte-count tuple also supplies the number of strips.
            var stripOffsets     = Tag.find(tags, TagID.StripOffsets).integerArray().Item1;
            Tag stripByteCountsTag    = Tag.find(tags, TagID.StripByteCounts);
            Tag rowsPerStripTag = Tag.find(tags, TagID.RowsPerStrip);

            // A missing or oversized RowsPerStrip means one strip spanning the whole image height.
            uint rowsPerStrip = rowsPerStripTag == null
                ? ctx.imageHeight
                : rowsPerStripTag.intValue > ctx.imageHeight
                    ? ctx.imageHeight
                    : rowsPerStripTag.intValue;
            uint numStrips;

            // Without StripByteCounts, a single strip sized to the whole image is assumed.
            var stripByteCounts = stripByteCountsTag==null ?
                (new Func<int, uint>(ctx.wholeImageByteCount), 1)
                :
                stripByteCountsTag.integerArray();
            var stripByteCountGetter = stripByteCounts.Item1;
            numStrips = (uint)stripByteCounts.Item2;

            ChunkedPixelBuffer chunkedBuffer = null;
            ushort[] shortBuffer = null;
            IList<ushort> pixelBuffer;
            // A full-size array is tried first. If the allocation throws, samples are collected
            // chunk by chunk in a ChunkedPixelBuffer, with each chunk converted into its own new
            // array.
            try{
                shortBuffer = new ushort[
                    ctx.imageWidth * ctx.imageHeight * samplesPerPixel
                ];
                pixelBuffer = shortBuffer;
            } catch (Exception){
                chunkedBuffer = new ChunkedPixelBuffer();
                pixelBuffer = chunkedBuffer;
            }

            long bufferOffset = 0;

            for (uint stripIndex = 0; stripIndex < numStrips; ++stripIndex) {

                // Compressed strips are read up to their decompressed size:
                // the rows of the strip times the bytes of a row.
                uint totalBytesInStrip = ct == CompressionType.None
                    ? stripByteCountGetter((int)stripIndex)
                    : Math.Min(rowsPerStrip, ctx.imageHeight - stripIndex * rowsPerStrip)
                        * ctx.imageWidth * ctx.pixelStride;

                // For compressed strips the size comes from the row count. A 100-row image with 15
                // rows per strip has a 10-row final strip at index 6, since 100 − 6 × 15 = 10; at
                // 500 pixels and stride 2 that strip is 10,000 bytes.
                uint chunkSize = totalBytesInStrip > maxChunkSize
                    ? (uint)maxChunkSize
                    : totalBytesInStrip;
                byte[] buffer = new byte[chunkSize];

                // Chunk in pieces to preserve memory.
                long totalBytesRead = 0;
                // Each strip seeks to its own offset and gets a fresh decompressor, so LZW state
                // never carries over between strips.
                stream.Position = stripOffsets((int)stripIndex);
                var decompress = deco(stream);
                do {
                    int chunkLength = (int)Math.Min(
                        totalBytesInStrip - 
                            totalBytesRead,
                        chunkSize
                    );
                    int c = await
                        decompress.ReadAsync(buffer, 0, chunkLength);

                    // A read that returns nothing before the strip's byte count is reached throws,
                    // rather than letting the loop spin.
                    if (c < 1) {
                        throw new ApplicationException(
                            "Unexpected end of file"
                        );
                    }

                    // For each byte read, add it to our full memory space.
                    totalBytesRead += c;
                    if (bitsPerSample > 8) {
                        if(chunkedBuffer!=null) {
                            shortBuffer = new ushort[c/2];
                        }
                        // bufferOffset counts the samples converted so far. With a single array it
                        // is the write position; in chunked mode each fresh array starts at 0 and
                        // the offset only accumulates.
                        bufferOffset += reinterpretAsShort(
                            buffer, c, byteOrder, shortBuffer,
                            chunkedBuffer==null ? bufferOffset : 0
                        );
                    } else {
                        if(chunkedBuffer!=null) {
                            shortBuffer = new ushort[c];
                        }
                        bufferOffset += convertToShort(
                            buffer, c, shortBuffer,
                            chunkedBuffer==null ? bufferOffset : 0
                        );
                    }
                    // In chunked mode each converted chunk is appended. With a single array this
                    // is skipped, because chunkedBuffer is null.
                    chunkedBuffer?.pushChunk(shortBuffer);
                } while (totalBytesRead < totalBytesInStrip);
            }
            // Predictor 2: each sample was stored as the difference to the
            // same sample of the pixel to its left.
            if (ct == CompressionType.LzwHorizontalDiff && chunkedBuffer == null) {
                // Undoes the horizontal predictor row by row. Starting at each row's second pixel,
                // it adds the same sample one pixel to the left and applies the mask. At 8 bits
                // and one sample, a row stored as 10, 2, 3 becomes 10, 12, 15, and 250 followed by
                // 10 becomes 250, 4. This pass runs only on the single-array buffer.
                int rowLen = (int)(ctx.imageWidth * samplesPerPixel);
                int mask = bitsPerSample > 8 ? 0xFFFF : 0xFF;
                for (int row = 0; row < ctx.imageHeight; row++) {
                    for (int i = row * rowLen + (int)samplesPerPixel; i < (row + 1) * rowLen; i++) {
                        shortBuffer[i] = (ushort)((shortBuffer[i] + shortBuffer[i - samplesPerPixel]) & mask);
                    }
                }
            }
            return pixelBuffer;
        }

        // Pass-through used when strip data is not compressed.
        internal static Stream passThrough(Stream a) => a;

        /// <summary>
        /// Maps the Compression and Predictor tags to a decoding route. Compression 1 or no tag
        /// gives None. Compression 5 gives Lzw with Predictor 1 or no predictor, and
        /// LzwHorizontalDiff with Predictor 2. Any other value yields Unknown.
        /// </summary>
        private static CompressionType
        establishCompressionTechnique(Tag[] tags)
        {
            Tag compressionTag = Tag.find(tags, TagID.Compression);

            // If not present its a bug, but we also don't care, uncompressed.
            if (compressionTag == null) {
                return CompressionType.None;
            }

            // 1       = No compression, but pack data into bytes as tightly
            //  as possible, leaving no unused bits (except at the end of a
            //  row).  The component values are stored as an array of type
            //  SHORT. The order of the components within the pixel is
            //  specified by PhotometricInterpretation.
            //
            // 5       = LZW compression.  The component values are stored as
            // an array of type SHORT. The order of the components within the
            // pixel is specified by PhotometricInterpretation.

            uint compressionValue = compressionTag.intValue;
            if (compressionValue == 1) {

                // Plain text, best-case scenario ("not compressed image data")
                return CompressionType.None;

            } else if (compressionValue == 5) {

                // LZW "An LZW-compressed stream is a continuous stream of 9
                // through 12 bit binary values, with the run lengths and
                // literal characters stored in such a way that a decoder can
                // distinguish them. Since the LZW algorithm adds a new entry
                // to its run length dictionary upon encountering a new run
                // length, it is possible for the dictionary to fill up.
                // High-speed hardware encoders and decoders typically
                // allocate a fixed amount of memory for the run length
                // dictionary. To prevent overflow, they incorporate a
                // special dictionary reset code which is stored in the
                // LZW-encoded bitstream and which instructs the encoder or
                // the decoder to clear its runlength dictionary." - ch13.

                uint predictionValue = 1;
                Tag compressionPredictorTag =
                    Tag.find(tags, TagID.Predictor);
                if (compressionPredictorTag != null) {
                    predictionValue = compressionPredictorTag.intValue;
                }

                if (predictionValue == 1) {
                    return CompressionType.Lzw;
                } else if (predictionValue == 2) {
                    return CompressionType.LzwHorizontalDiff;
                }
            }

            return CompressionType.Unknown;
        }

        /// <summary>
        /// Decodes bufferlen / 2 samples in file byte order into dest from offset onward, and
        /// returns that count. An odd last byte is not converted.
        /// </summary>
        private static int reinterpretAsShort(
            byte[] buffer,
            int bufferlen,
            IByteConversion byteOrder,
            ushort[] dest,
            long offset
        ) {
            int reps = bufferlen / 2; // 16-bit samples, int division fine
            
            for (int i = 0; i < reps; ++i) {
                dest[i + offset] = byteOrder.ToUInt16(
                    buffer,
                    i * 2
                );
            }
            return reps;
        }

        /// <summary>
        /// Widens each byte into one sample, so the sample count returned equals the number of
        /// bytes consumed.
        /// </summary>
        private static int convertToShort(
            byte[] buffer,
            int bufferlen,
            ushort[] dest,
            long offset
        ) {
            for(int i = 0; i<bufferlen; i++) {
                dest[i + offset] = buffer[i];
            }
            return bufferlen;
        }
    }
}
