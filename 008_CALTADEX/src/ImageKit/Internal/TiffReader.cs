/*
 * Decodes a TIFF image from a seekable stream into an ImageMemory that holds one gray or
 * single-channel value per pixel. LoadTiff first reads the 8-byte header to choose the byte order
 * and find the first directory, then fills the tag directory from that one directory. Every later
 * step looks up tags there and decodes each value either inline from the tag's 4-byte offset field
 * or from the stream position that field points to. ReadImage sizes the image, decodes strips or
 * tiles, undoes the horizontal predictor, and then attaches calibration, resolution, position and
 * blob data. Per-load state lives in fields, and the static Read creates a fresh instance for each
 * call.
 */
using System.Text;
using System.Xml.Linq;
using CALTADEX.CalibrationKit;
using CALTADEX.ImageKit.Internal.Tiff;
using CalibrationInfo = CALTADEX.CalibrationKit.CalibrationInfo;

namespace CALTADEX.ImageKit.Internal;

public class TiffReader
{
    /// <summary>
    /// Compared with the first header byte; any other value selects Intel byte order.
    /// </summary>
    private const byte motorolaFlag = 77;

    /// <summary>
    /// Filled by ReadDirectoryEntry and keyed by tag id; when the directory repeats an id, the
    /// later entry overwrites the earlier one.
    /// </summary>
    private readonly TagDirectory tiffTags = new();

    private Stream stream;
    /// <summary>
    /// Set by ReadHeader. Every multi-byte stream read and every inline value decode depends on it,
    /// so the header must be read before anything else.
    /// </summary>
    private IByteConversion byteOrdering;
    private Compression compression;
    /// <summary>
    /// Position of the first image directory, taken from header bytes 4 to 7.
    /// </summary>
    private uint directoryOffset;
    /// <summary>
    /// Stays null unless the photometric interpretation is 3; once set, ReadTile routes every pixel
    /// through a palette lookup.
    /// </summary>
    private ushort[] palette;
    private ImageLoadSkipSections loadFlags;
    /// <summary>
    /// Set by ConvertToGrayscale when a pixel's channels differ. ReadImage reads it after all
    /// pixels are decoded, and isRGB exposes it.
    /// </summary>
    private bool colorStrips;
    private ImageMemory imageMemory;
    /// <summary>
    /// -1 blends red, green and blue into gray; 0, 1 or 2 keeps only that one channel (see
    /// ConvertToGrayscale).
    /// </summary>
    public int channelIndex { get; set; }

    public TiffReader()
    {
        channelIndex = -1;
    }

    public static ImageMemory Read(Stream imageStream, ImageLoadSkipSections skip, int channelIndex = -1)
    {
        return new TiffReader { channelIndex = channelIndex }.LoadTiff(imageStream, skip);
    }

    /// <summary>
    /// Header and directory parsing sit outside the try, so their ImageLoadExceptions propagate
    /// directly. A required tag missing during decoding shows up as KeyNotFoundException from the
    /// tag dictionary and is rethrown as "IncompleteTags".
    /// </summary>
    public ImageMemory LoadTiff(Stream imageStream, ImageLoadSkipSections skip)
    {
        this.stream = imageStream;
        this.loadFlags = skip;

        this.ReadHeader();
        this.ReadDirectory();

        try
        {
            this.ReadImage();
            // The hash runs only after ReadImage has finished, so it covers pixels after predictor
            // undoing and palette lookup.
            if ((skip & ImageLoadSkipSections.Hash) == 0)
            {
                this.imageMemory.ComputeHash();
            }

            if ((skip & ImageLoadSkipSections.AutoInvert) != ImageLoadSkipSections.AutoInvert)
            {
                // When the tag is absent, the value 1 is recorded.
                int photometricInterpretation = this.tiffTags.ContainsKey(TagId.PhotometricInterpretation)
                    ? (int)this.ReadNumericValue(this.tiffTags[TagId.PhotometricInterpretation])
                    : 1;

                this.imageMemory.Tags.Add(CustomTags.PhotometricInterpretationKey, photometricInterpretation);
            }

            this.ReadWarpedImageTags();

            if (this.tiffTags.ContainsKey(TagId.PhotometricInterpretation))
            {
                this.imageMemory.Tags.Add(CustomTags.PhotometricInterpretationKey,
                    (int)this.ReadNumericValue(this.tiffTags[TagId.PhotometricInterpretation]));
            }

            return this.imageMemory;
        }
        catch (KeyNotFoundException ex)
        {
            throw new ImageLoadException("IncompleteTags", ex);
        }
    }

    /// <summary>
    /// If the NldSourceImage tag is present, its string, with trailing NULs trimmed, must be
    /// exactly 64 characters. An absent tag passes.
    /// </summary>
    private void ReadWarpedImageTags() 
    {
        if (this.tiffTags.ContainsKey(TagId.NldSourceImage) &&
            this.ReadStringFromTag(this.tiffTags[TagId.NldSourceImage]).Length != 64) 
        {
            throw new ImageLoadException("NldSourceImageTagWrongFormat");
        }
    }

    /// <summary>
    /// Up to 4 ASCII bytes sit inline in the offset field. They are turned back into bytes with the
    /// file's byte order so they come out in file order, and then only Count of them are decoded.
    /// Longer strings are range-checked and read one byte at a time from the pointed-to position.
    /// Trailing NULs are trimmed, so an inline "AB\0" with count 3 yields "AB".
    /// </summary>
    private string ReadStringFromTag(Tag tag)
    {
        var offset = tag.Offset;
        string result;
        if (tag.Count <= 4)
        {
            byte[] bytes = new byte[4];
            this.byteOrdering.ToBytes(offset, bytes);
            result = Encoding.ASCII.GetString(bytes, 0, (int)tag.Count);
        }
        else
        {
            this.EnsureWithinStream(tag.Offset, tag.Count);
            StringBuilder sb = new StringBuilder();
            for (uint i = tag.Offset; i < tag.Offset + tag.Count; ++i)
            {
                sb.Append(this.Read(ref offset, 1, this.byteOrdering.ToChar));
            }

            result = sb.ToString();
        }

        return result.TrimEnd('\0');
    }

    /// <summary>
    /// Returns null when the tag is absent, so optional fields stay unset.
    /// </summary>
    private string ReadOptionalStringFromTag(TagId tagId)
    {
        if (!this.tiffTags.ContainsKey(tagId))
        {
            return null;
        }

        return ReadStringFromTag(this.tiffTags[tagId]);
    }

    /// <summary>
    /// The order of steps matters. Compression is fixed first because ReadTile needs it.
    /// ImageMemory must exist before the palette is built, because palette handling checks its
    /// depth. The predictor is undone only after all tiles are decoded, and calibration comes
    /// afterwards because table sizes follow the image depth.
    /// </summary>
    private void ReadImage()
    {
        this.compression = this.EstablishCompression();

        int height = (int)this.ReadNumericValue(this.tiffTags[TagId.ImageLength]);
        int width = (int)this.ReadNumericValue(this.tiffTags[TagId.ImageWidth]);
        if (height == 0 || width == 0)
        {
            throw new ImageLoadException("ImageHasZeroSize");
        }

        long[] sampleBits = this.ReadNumericValues(this.tiffTags[TagId.BitsPerSample]);

        // Only the first sample's bit count decides the depth and the later format checks.
        var bitsPerPixel = sampleBits[0];
        int samplesPerPixel = GetSamplesPerPixel();
        int extraSamplesPerPixel = GetExtraSamplesPerPixel();
        RejectBadSamples(samplesPerPixel, extraSamplesPerPixel, bitsPerPixel);

        int extraBytesPerPixel = CalculateExtraBytesPerPixel(sampleBits, samplesPerPixel, extraSamplesPerPixel);

        // For example, 8 bits per sample gives EightBit, while 12 or 16 gives TwoBytes.
        var imageMemoryDepth = bitsPerPixel <= 8 ? ImageMemoryDepth.EightBit : ImageMemoryDepth.TwoBytes;
        this.imageMemory = new ImageMemory(width, height, imageMemoryDepth);

        this.OptionallyLoadPalette();

        // The presence of TileWidth selects the tiled layout; otherwise the image is read as
        // strips.
        if (this.tiffTags.ContainsKey(TagId.TileWidth))
        {
            this.LoadTiles(samplesPerPixel, extraBytesPerPixel);
        }
        else
        {
            this.LoadStrips(samplesPerPixel, extraBytesPerPixel);
        }

        this.OptionallyFixDifferences();

        this.OptionallyLoadCalibration();
        this.OptionallyLoadResolution();
        this.OptionallyLoadBlobs();

        // This check has to follow decoding because colorStrips is set only while pixels are
        // converted.
        if (this.colorStrips && this.compression == Compression.LzwHorizontalDiff)
        {
            throw new ImageLoadException("UnsupportedFormat");
        }
    }

    /// <summary>
    /// Tile counts round up: a width of 100 with 64-wide tiles gives (100+63)/64 = 2 columns. Tiles
    /// are decoded in row-major order, each using the next offset, and any offsets beyond the
    /// needed count are ignored.
    /// </summary>
    private void LoadTiles(int samplesPerPixel, int extraBytesPerPixel)
    {
        var xTileSize = (int)this.ReadNumericValue(this.tiffTags[TagId.TileWidth]);
        var yTileSize = (int)this.ReadNumericValue(this.tiffTags[TagId.TileLength]);
        if (xTileSize <= 0 || yTileSize <= 0)
        {
            throw new ImageLoadException("CorruptData");
        }

        var xTileCount = (this.imageMemory.Width + xTileSize - 1) / xTileSize;
        var yTileCount = (this.imageMemory.Height + yTileSize - 1) / yTileSize;

        long[] tileOffsets = this.ReadNumericValues(this.tiffTags[TagId.TileOffsets]);
        // The product is taken as long so that a large tile grid cannot wrap before the
        // comparison.
        if (tileOffsets.Length < (long)xTileCount * yTileCount)
        {
            throw new ImageLoadException("CorruptData");
        }

        int tileIndex = 0;
        for (int yTile = 0; yTile < yTileCount; ++yTile)
        {
            for (int xTile = 0; xTile < xTileCount; ++xTile)
            {
                this.ReadTile(xTile, xTileSize, yTile, yTileSize, tileOffsets[tileIndex], samplesPerPixel,
                    extraBytesPerPixel);

                tileIndex++;
            }
        }
    }

    /// <summary>
    /// A single strip covers the whole image height. With several strips, RowsPerStrip is required,
    /// and if it is missing the load fails with "IncompleteTags". Each strip is decoded as a
    /// full-width tile whose row index is the strip number, so with 16 rows per strip, strip 3
    /// covers rows 48 to 63. Rows past the image height are read and discarded by the tile readers.
    /// </summary>
    private void LoadStrips(int samplesPerPixel, int extraBytesPerPixel)
    {
        var rowsPerStrip = (int)this.ReadNumericValue(this.tiffTags[TagId.ImageLength]);

        long[] stripOffsets = this.ReadNumericValues(this.tiffTags[TagId.StripOffsets]);
        if (stripOffsets.Length != 1)
        {
            rowsPerStrip = (int)this.ReadNumericValue(this.tiffTags[TagId.RowsPerStrip]);
        }

        for (int stripOffsetIndex = 0; stripOffsetIndex < stripOffsets.Length; ++stripOffsetIndex)
        {
            this.ReadTile(0, this.imageMemory.Width, stripOffsetIndex, rowsPerStrip, stripOffsets[stripOffsetIndex],
                samplesPerPixel, extraBytesPerPixel);
        }
    }

    /// <summary>
    /// Undoing is needed only for LZW with predictor 2, because only then are stored values
    /// differences.
    /// </summary>
    private void OptionallyFixDifferences()
    {
        if (this.compression == Compression.LzwHorizontalDiff)
        {
            if (this.imageMemory.Depth == ImageMemoryDepth.EightBit)
            {
                this.FixByteDifferences();
            }
            else
            {
                this.FixWordDifferences();
            }
        }
    }

    /// <summary>
    /// Each stored byte is the signed difference from its left neighbour. A running sum rebuilds
    /// the values; it restarts at every row and is masked to the low 8 bits. For example, stored
    /// 10, 5, 253 (which is -3) becomes 10, 15, 12.
    /// </summary>
    private void FixByteDifferences()
    {
        int width = this.imageMemory.Width;
        int height = this.imageMemory.Height;

        for (int y = 0; y < height; ++y)
        {
            int differential = 0;
            for (int x = 0; x < width; ++x)
            {
                unchecked
                {
                    var diffByte = (sbyte)(byte)this.imageMemory.GetPixelValueUncheckedS(x, y);
                    differential += diffByte;
                    imageMemory.SetPixelValueUnchecked((ushort)(differential & (byte)-1), x, y);
                }
            }
        }
    }

    /// <summary>
    /// This is the 16-bit form of the byte version, with values reinterpreted as short and the sum
    /// masked to 16 bits. For example, stored 1000, 65535 (which is -1) becomes 1000, 999.
    /// </summary>
    private void FixWordDifferences()
    {
        int width = this.imageMemory.Width;
        int height = this.imageMemory.Height;

        for (int y = 0; y < height; ++y)
        {
            int differential = 0;
            for (int x = 0; x < width; ++x)
            {
                unchecked
                {
                    var diffWord = (short)this.imageMemory.GetPixelValueUncheckedS(x, y);
                    differential += diffWord;
                    imageMemory.SetPixelValueUnchecked((ushort)(differential & (ushort)-1), x, y);
                }
            }
        }
    }

    /// <summary>
    /// Sums the bit counts of the last extraSamplesPerPixel samples and rounds up to whole bytes.
    /// Four 8-bit samples with one extra give 1 byte; a single 12-bit extra sample gives (12+7)/8 =
    /// 2 bytes.
    /// </summary>
    private static int CalculateExtraBytesPerPixel(long[] bitsPerPixelPerSample, int samplesPerPixel, int extraSamplesPerPixel)
    {
        int extraBitsPerPixel = 0;
        for (int sampleId = samplesPerPixel - extraSamplesPerPixel; sampleId < samplesPerPixel; ++sampleId)
        {
            extraBitsPerPixel += (int)bitsPerPixelPerSample[sampleId];
        }

        return (extraBitsPerPixel + 7) / 8;
    }

    /// <summary>
    /// Uses the number of entries in the ExtraSamples tag, not their values.
    /// </summary>
    private int GetExtraSamplesPerPixel()
    {
        return this.tiffTags.ContainsKey(TagId.ExtraSamples) ? (int)this.tiffTags[TagId.ExtraSamples].Count : 0;
    }


    /// <summary>
    /// Both blobs are range-checked and then read raw from the stream. The extended blob is parsed
    /// as XML, and the JSON blob is kept as its UTF-8 decoded text.
    /// </summary>
    private void OptionallyLoadBlobs()
    {

        if (this.tiffTags.ContainsKey(TagId.ExtendedBlob))
        {
            this.EnsureWithinStream(this.tiffTags[TagId.ExtendedBlob].Offset, this.tiffTags[TagId.ExtendedBlob].Count);
            var blob = new byte[(int)this.tiffTags[TagId.ExtendedBlob].Count];
            this.stream.Position = this.tiffTags[TagId.ExtendedBlob].Offset;
            this.stream.Read(blob, 0, (int)this.tiffTags[TagId.ExtendedBlob].Count);
            // Parse XMP metadata
            this.imageMemory.XMPElement = XElement.Load(new MemoryStream(blob));
        }

        if (this.tiffTags.ContainsKey(TagId.JSONBlob))
        {
            this.EnsureWithinStream(this.tiffTags[TagId.JSONBlob].Offset, this.tiffTags[TagId.JSONBlob].Count);
            var blob = new byte[(int)this.tiffTags[TagId.JSONBlob].Count];
            this.stream.Position = this.tiffTags[TagId.JSONBlob].Offset;
            this.stream.Read(blob, 0, (int)this.tiffTags[TagId.JSONBlob].Count);
            // Parse JSON
            this.imageMemory.JSONElement = Encoding.UTF8.GetString(blob);
        }
    }

    /// <summary>
    /// X and Y resolution are recorded only when a unit tag exists; the position tags are checked
    /// whether or not it does.
    /// </summary>
    private void OptionallyLoadResolution()
    {
        if (this.tiffTags.ContainsKey(TagId.ResolutionUnit))
        {
            var unit = (ResolutionUnit)(int)this.ReadNumericValue(this.tiffTags[TagId.ResolutionUnit]);
            this.imageMemory.Tags.Add(CustomTags.ResolutionUnit, unit);
            this.OptionallyLoadRationalTag(TagId.XResolution, CustomTags.HorizontalResolution);
            this.OptionallyLoadRationalTag(TagId.YResolution, CustomTags.VerticalResolution);
        }

        this.OptionallyLoadRationalTag(TagId.XPosition, CustomTags.HorizontalPosition);
        this.OptionallyLoadRationalTag(TagId.YPosition, CustomTags.VerticalPosition);
    }

    /// <summary>
    /// Takes the tag id as a plain int, cast to ushort, and adds the rational array only when that
    /// tag is present.
    /// </summary>
    public void OptionallyLoadRationalArray(int tiffTagId, PolyDictionaryKey<RationalNumber[]> imageTag)
    {
        TagId tagId = (TagId)(ushort)tiffTagId;
        if (this.tiffTags.ContainsKey(tagId))
        {
            var rationals = this.ReadManyRationalValues(this.tiffTags[tagId]);
            if (rationals != null)
            {
                this.imageMemory.Tags.Add(imageTag, rationals);
            }
        }
    }

    /// <summary>
    /// Adds the tag only when the TIFF tag exists, so absent values never show up as nulls in Tags.
    /// </summary>
    internal void OptionallyLoadRationalTag(TagId tiffTagId, PolyDictionaryKey<RationalNumber> imageTag)
    {
        var rational = this.ReadOptionalRationalValue(tiffTagId);
        if (rational != null)
        {
            this.imageMemory.Tags.Add(imageTag, rational);
        }
    }

    private void OptionallyLoadCalibration()
    {
        if ((this.loadFlags & ImageLoadSkipSections.Calibration) == ImageLoadSkipSections.Calibration)
        {
            throw new NotSupportedException();
        }

        // Calibration sources are tried in this order: the calibration XML tag, then the gray
        // response curve, then the scale and file-tag pair, then the NLD table pair. If none is
        // present, a default table is used.
        if (this.tiffTags.ContainsKey(TagId.MolecularDynamicsCalibration))
        {
            var calibrationTag = this.tiffTags[TagId.MolecularDynamicsCalibration];
            using (var ms = new MemoryStream(this.ReadByteValues(calibrationTag)))
            {
                XElement el = System.Xml.Linq.XElement.Load(ms);
                CalibrationInfo cal = CalibrationKit.IO.calibrationInfo(el);
                
                // The table has one entry per possible raw value (256 for 8-bit images), and each
                // entry comes from the parsed lookup table.
                imageMemory.Calibration = new CalibrationTable(imageMemory.MaximumPossiblePixelValue + 1,
                    raw => cal.lookupTable[raw]
                );

            }

            
        }
        else
        {
            if (this.tiffTags.ContainsKey(TagId.GrayResponseCurve))
            {
                // GrayResponseUnit gives the power of ten to divide by and defaults to 2, meaning
                // hundredths. With unit 3 the multiplier is 0.001, so a curve value of 1500
                // becomes 1.5. The table length here is the curve length, not the pixel range.
                int bits = this.tiffTags.ContainsKey(TagId.GrayResponseUnit)
                    ? (int)this.ReadNumericValue(this.tiffTags[TagId.GrayResponseUnit])
                    : 2;

                double multiplier = 1d / Math.Pow(10, bits);
                long[] curve = this.ReadNumericValues(this.tiffTags[TagId.GrayResponseCurve]);
                this.imageMemory.Calibration = new CalibrationTable(curve.Length,
                    x => curve[x] * multiplier
                );
            }
            else if (this.tiffTags.ContainsKey(TagId.MolecularDynamicsTiffCalibration) &&
                     this.tiffTags.ContainsKey(TagId.MolecularDynamicsTiffCalibrationFileTag))
            {
                // Collects the related tags into one object; of these, only ScalePixel and FileTag
                // shape the calibration table below.
                var cal = new MolecularDynamicsTiffCalibration
                {
                    ScalePixel = this.ReadRationalValue(this.tiffTags[TagId.MolecularDynamicsTiffCalibration]),
                    FileTag = (uint)this.ReadNumericValue(this.tiffTags[TagId.MolecularDynamicsTiffCalibrationFileTag]),
                    NewSubFileType = (uint?)this.ReadOptionalNumericValue(TagId.NewSubFileType),
                    MinSampleValue = (ushort?)this.ReadOptionalNumericValue(TagId.MinSampleValue),
                    MaxSampleValue = (ushort?)this.ReadOptionalNumericValue(TagId.MaxSampleValue),
                    XResolution = this.ReadOptionalRationalValue(TagId.XResolution),
                    YResolution = this.ReadOptionalRationalValue(TagId.YResolution),
                    ResolutionUnit = (ushort?)this.ReadOptionalNumericValue(TagId.ResolutionUnit),
                    DateTime = this.ReadOptionalStringFromTag(TagId.DateTime),
                    Artist = this.ReadOptionalStringFromTag(TagId.Artist),
                    LabName = this.ReadOptionalStringFromTag(TagId.MolecularDynamicsLabName),
                    SampleInformation = this.ReadOptionalStringFromTag(TagId.MolecularDynamicsSampleInformation),
                    PreparationDate = this.ReadOptionalStringFromTag(TagId.MolecularDynamicsPreparationDate),
                    PreparationTime = this.ReadOptionalStringFromTag(TagId.MolecularDynamicsPreparationTime),
                    FileUnits = this.ReadOptionalStringFromTag(TagId.MolecularDynamicsFileUnits)
                };
                cal.SetColorTable(this.ReadOptionalNumericValues(TagId.MolecularDynamicsColorTable));

                // In the linear case, raw 100 with scale 0.5 gives 50; with FileTag 2 the raw
                // value is squared first, so 100*100*0.5 = 5000.
                var scale = (float)cal.ScalePixel.DecimalValue;
                if (cal.FileTag == 2) // Gel data is stored as sqrt of count - it was probably too big for the format
                {
                    this.imageMemory.Calibration = new CalibrationTable(imageMemory.MaximumPossiblePixelValue + 1,
                        raw => (double)raw * raw * scale);
                }
                else
                {
                    this.imageMemory.Calibration = new CalibrationTable(imageMemory.MaximumPossiblePixelValue + 1,
                        raw => (double)raw * scale);
                }
            }
            else if (this.tiffTags.ContainsKey(TagId.NLDCalibrationTable) &&
                     this.tiffTags.ContainsKey(TagId.NLDCalibrationTableInverse))
            {
                // When the NLD skip flag is set, this branch leaves Calibration unset.
                if ((loadFlags & ImageLoadSkipSections.NLDCalibration) !=
                    ImageLoadSkipSections.NLDCalibration)
                {
                    var calBlob = this.ReadByteValues(this.tiffTags[TagId.NLDCalibrationTable]);
                    var invBlob = this.ReadByteValues(this.tiffTags[TagId.NLDCalibrationTableInverse]);
                    // The bit depth passed in is 8 or 16, derived from the image's bytes per
                    // pixel.
                    var cal = new LabScanCalibration(calBlob, invBlob, this.imageMemory.BytesPerPixel * 8);

                    try
                    {
                        this.imageMemory.Calibration = cal.CreateCalibrationTable(
                            imageMemory.MaximumPossiblePixelValue + 1);
                    }
                    catch
                    {
                        // Any failure while building the table falls back to a default table of
                        // the same size.
                        this.imageMemory.Calibration = new CalibrationTable(
                            imageMemory.MaximumPossiblePixelValue + 1);
                    }
                }
            }
            else
            {
                this.imageMemory.Calibration = new CalibrationTable(imageMemory.MaximumPossiblePixelValue + 1);
            }
        }
    }

    /// <summary>
    /// Only 1, 3 or 4 non-extra samples are accepted. Three samples with more than 16 bits in the
    /// first sample are refused. For example, 8-bit RGBA has 4 samples with 1 extra, leaving 3, so
    /// it is accepted.
    /// </summary>
    private static void RejectBadSamples(int samplesPerPixel, int extraSamplesPerPixel, long bitsPerPixel)
    {
        var numberOfNonExtraSamples = samplesPerPixel - extraSamplesPerPixel;
        switch (numberOfNonExtraSamples)
        {
            case 1:
            // Grayscale
            case 3:
            // RGB
            case 4: // CMYK
                break;
            default:
                throw new ImageLoadException("UnsupportedFormat");
        }

        if ((numberOfNonExtraSamples == 3) && (bitsPerPixel > 16))
        {
            throw new ImageLoadException("UnsupportedFormat");
        }
    }

    /// <summary>
    /// Defaults to 1 sample per pixel. PlanarConfiguration is checked only when SamplesPerPixel is
    /// present, and any value other than 1 (interleaved samples) is refused.
    /// </summary>
    private int GetSamplesPerPixel()
    {
        int samplesPerPixel = 1;
        if (this.tiffTags.ContainsKey(TagId.SamplesPerPixel))
        {
            samplesPerPixel = (int)this.ReadNumericValue(this.tiffTags[TagId.SamplesPerPixel]);
            if (this.tiffTags.ContainsKey(TagId.PlanarConfiguration))
            {
                if ((int)this.ReadNumericValue(this.tiffTags[TagId.PlanarConfiguration]) != 1)
                {
                    throw new ImageLoadException("UnsupportedFormat");
                }
            }
        }

        return samplesPerPixel;
    }

    /// <summary>
    /// A palette is built only for photometric interpretation 3. This must run after ImageMemory
    /// exists, because the palette code reads its depth.
    /// </summary>
    private void OptionallyLoadPalette()
    {
        if (this.tiffTags.ContainsKey(TagId.PhotometricInterpretation))
        {
            var photometricInterpretation = (int)this.ReadNumericValue(this.tiffTags[TagId.PhotometricInterpretation]);
            if (photometricInterpretation == 3)
            {
                this.LoadAndValidatePalette();
            }
        }
    }

    /// <summary>
    /// ColorMap stores all reds, then all greens, then all blues. With 768 values there are 256
    /// colours, and colour 5 uses entries 5, 261 and 517. Each colour is reduced to a single value
    /// by the 16-bit ConvertToGrayscale, so channelIndex applies to palettes as well.
    /// </summary>
    private void LoadAndValidatePalette()
    {
        if (!this.tiffTags.ContainsKey(TagId.ColorMap))
        {
            throw new ImageLoadException("MissingPalette");
        }

        long[] colorMaps = this.ReadNumericValues(this.tiffTags[TagId.ColorMap]);

        int numberOfColors = colorMaps.Length / 3;

        this.palette = new ushort[numberOfColors];

        for (int colorIndex = 0; colorIndex < numberOfColors; ++colorIndex)
        {
            var red = (ushort)colorMaps[colorIndex];
            var green = (ushort)colorMaps[colorIndex + numberOfColors];
            var blue = (ushort)colorMaps[colorIndex + numberOfColors * 2];

            ushort paletteValue = this.ConvertToGrayscale(red, green, blue);
            this.palette[colorIndex] = paletteValue;
        }

        if (this.imageMemory.Depth == ImageMemoryDepth.EightBit)
        {
            this.ForcePaletteInto8Bits();
        }
    }

    /// <summary>
    /// For 8-bit images, if any entry exceeds 255, every entry is shifted right by 8, so 65535
    /// becomes 255 and 32768 becomes 128. A palette already within 0 to 255 is left unchanged.
    /// </summary>
    private void ForcePaletteInto8Bits()
    {
        if (this.PaletteUsesHighByte())
        {
            for (int paletteIndex = 0; paletteIndex < this.palette.Length; ++paletteIndex)
            {
                this.palette[paletteIndex] >>= 8; // Shift off the low bits
            }
        }
    }

    private bool PaletteUsesHighByte()
    {
        return this.palette.Any(paletteValue => paletteValue > 255);
    }

    /// <summary>
    /// A missing tag or value 1 means no compression. Value 5 is LZW: Predictor 1, the default,
    /// means plain LZW, and 2 means horizontal differencing. Every other combination gives Unknown,
    /// which ReadTile refuses.
    /// </summary>
    private Compression EstablishCompression()
    {
        if (!this.tiffTags.ContainsKey(TagId.Compression))
        {
            return Compression.None;
        }

        int value = (int)this.ReadNumericValue(this.tiffTags[TagId.Compression]);
        if (value == 1)
        {
            return Compression.None;
        }

        if (value == 5)
        {
            int compressionDetails = 1;
            if (this.tiffTags.ContainsKey(TagId.Predictor))
            {
                compressionDetails = (int)this.ReadNumericValue(this.tiffTags[TagId.Predictor]);
            }

            if (compressionDetails == 1)
            {
                return Compression.Lzw;
            }

            if (compressionDetails == 2)
            {
                return Compression.LzwHorizontalDiff;
            }
        }

        return Compression.Unknown;
    }

    /// <summary>
    /// The pixel box comes from the tile indices and may extend past the image: xTile 1 with width
    /// 64 covers columns 64 to 127. The stream is positioned at the tile's offset and, for LZW,
    /// wrapped in a new decompressor. Palette images are dispatched on the image's bytes per pixel;
    /// all others are dispatched on the bytes per pixel left after removing extra bytes.
    /// </summary>
    private void ReadTile(int xTile, int tileWidth, int yTile, int tileHeight, long stripOffset, int samplesPerPixel,
        int extraBytesPerPixel)
    {
        int startX = xTile * tileWidth;
        int endX = ((xTile + 1) * tileWidth) - 1;

        int startY = yTile * tileHeight;
        int endY = ((yTile + 1) * tileHeight) - 1;

        int bytesPerPixel = this.imageMemory.BytesPerPixel;

        this.stream.Position = stripOffset;

        Stream compressedStream;
        switch (this.compression)
        {
            case Compression.None:
                compressedStream = this.stream;
                break;
            case Compression.Lzw:
            case Compression.LzwHorizontalDiff:
                compressedStream = new LzwCompressionStream(this.stream, System.IO.Compression.CompressionMode.Decompress);
                break;
            default:
                throw new ImageLoadException("UnsupportedFormat");
        }

        if (this.palette != null)
        {
            if (bytesPerPixel == 1)
            {
                this.ReadTilePaletteBytes(compressedStream, startX, endX, startY, endY);
            }
            else
            {
                this.ReadTilePaletteWords(compressedStream, startX, endX, startY, endY);
            }
        }
        else
        {
            // Worked cases: 8-bit gray gives 1*1-0 = 1; 8-bit RGBA gives 1*4-1 = 3; 8-bit CMYK
            // gives 4; 16-bit RGB gives 2*3 = 6.
            switch ((bytesPerPixel * samplesPerPixel) - extraBytesPerPixel)
            {
                case 1:
                    this.ReadTileBytes(compressedStream, startX, endX, startY, endY, extraBytesPerPixel);
                    break;
                case 2:
                    this.ReadTileWords(compressedStream, startX, endX, startY, endY, extraBytesPerPixel);
                    break;
                case 3:
                    this.ReadTileRGBA(3, compressedStream, startX, endX, startY, endY, extraBytesPerPixel);
                    break;
                case 4:
                    this.ReadTileRGBA(4, compressedStream, startX, endX, startY, endY, extraBytesPerPixel);
                    break;
                case 6:
                    this.ReadTileTripleWords(compressedStream, startX, endX, startY, endY, extraBytesPerPixel);
                    break;
                default:
                    throw new ImageLoadException("UnsupportedFormat");
            }
        }
    }

    /// <summary>
    /// The row size is computed before endX is clamped, so padding columns past the image width are
    /// still consumed and the stream stays aligned. A 64-wide tile on a 100-pixel image reads 64
    /// pixels per row for its second column of tiles but stores only columns 64 to 99. Only the
    /// first byte of each pixel is kept; extra bytes are stepped over.
    /// </summary>
    private void ReadTileBytes(Stream stripStream, int startX, int endX, int startY, int endY, int extraBytesPerPixel)
    {
        var bytesPerPixel = 1 + extraBytesPerPixel;
        var stripRowSize = ((1 + endX - startX) * bytesPerPixel); // Strips are padded to byte edges

        // Only read actual pixels for rendering
        endX = Math.Min(endX, this.imageMemory.Width - 1);

        var stripRow = new byte[stripRowSize];
        for (int stripY = startY; stripY <= endY; ++stripY)
        {
            stripStream.ReadAtLeast(stripRow, stripRowSize, false);
            if (stripY >= this.imageMemory.Height)
            {
                // Data outside the image, but inside the padded strip, is ignored
                continue;
            }

            int bytesOffset = 0;
            for (int x = startX; x <= endX; ++x)
            {
                this.imageMemory.SetPixelValueUnchecked(stripRow[bytesOffset], x, stripY);
                bytesOffset += bytesPerPixel;
            }
        }
    }

    /// <summary>
    /// Each pixel is one 16-bit value decoded with the file's byte order, and the stride of 2 plus
    /// the extra bytes skips any extra samples.
    /// </summary>
    private void ReadTileWords(Stream stripsStream, int startX, int endX, int startY, int endY, int extraBytesPerPixel)
    {
        var bytesPerPixel = 2 + extraBytesPerPixel;
        var stripRowSize = ((1 + endX - startX) * bytesPerPixel); // Strips are padded to byte edges

        // Only read actual pixels for rendering
        endX = Math.Min(endX, this.imageMemory.Width - 1);

        var stripRow = new byte[stripRowSize];
        for (int stripY = startY; stripY <= endY; ++stripY)
        {
            stripsStream.ReadAtLeast(stripRow, stripRowSize, false);
            if (stripY >= this.imageMemory.Height)
            {
                // Data outside the image, but inside the padded strip, is ignored
                continue;
            }

            int bytesOffset = 0;
            for (int x = startX; x <= endX; ++x)
            {
                var value = this.byteOrdering.ToUInt16(stripRow, bytesOffset);
                this.imageMemory.SetPixelValueUnchecked(value, x, stripY);
                bytesOffset += bytesPerPixel;
            }
        }
    }

    /// <summary>
    /// The first three bytes of each pixel are taken as red, green and blue. With bpp 4, the fourth
    /// byte and any extra bytes are skipped by the stride, so 3 colour bytes plus 1 extra byte
    /// gives a 4-byte stride.
    /// </summary>
    private void ReadTileRGBA(int bpp, Stream stripsStream, int startX, int endX, int startY, int endY,
        int extraBytesPerPixel)
    {
        var bytesPerPixel = bpp + extraBytesPerPixel;
        var stripRowSize = ((1 + endX - startX) * bytesPerPixel); // Strips are padded to byte edges

        // Only read actual pixels for rendering
        endX = Math.Min(endX, this.imageMemory.Width - 1);

        var stripRow = new byte[stripRowSize];
        for (int stripY = startY; stripY <= endY; ++stripY)
        {
            stripsStream.ReadAtLeast(stripRow, stripRowSize, false);
            if (stripY >= this.imageMemory.Height)
            {
                // Data outside the image, but inside the padded strip, is ignored
                continue;
            }

            int bytesOffset = 0;
            for (int x = startX; x <= endX; ++x)
            {
                var redPixel = stripRow[bytesOffset];
                var greenPixel = stripRow[bytesOffset + 1];
                var bluePixel = stripRow[bytesOffset + 2];

                var value = this.ConvertToGrayscale(redPixel, greenPixel, bluePixel);
                this.imageMemory.SetPixelValueUnchecked(value, x, stripY);
                bytesOffset += bytesPerPixel;
            }
        }
    }

    /// <summary>
    /// Set whenever a decoded pixel or palette colour has a nonzero value in that channel. They are
    /// never cleared, so they reflect everything this instance has read.
    /// </summary>
    public bool gotRedData { get; private set; }
    public bool gotGreenData { get; private set; }
    public bool gotBlueData { get; private set; }
    public bool isRGB { get { return this.colorStrips; } }



    /// <summary>
    /// Channel index 0, 1 or 2 returns that channel alone. Otherwise, equal channels return red
    /// unchanged, while differing channels set colorStrips and return a truncated weighted sum, so
    /// (200, 100, 50) gives 60 + 59 + 5.5 = 124.5, stored as 124.
    /// </summary>
    private byte ConvertToGrayscale(byte red, byte green, byte blue)
    {
        switch (this.channelIndex)
        {
            case 0:
                if (red > 0)
                {
                    gotRedData = true;
                }
                return red;
            case 1:
                if (green > 0)
                {
                    gotGreenData = true;
                }
                return green;
            case 2:
                if (blue > 0)
                {
                    gotBlueData = true;
                }
                return blue;
            default:
                if (red > 0)
                {
                    gotRedData = true;
                }
                if (green > 0)
                {
                    gotGreenData = true;
                }
                if (blue > 0)
                {
                    gotBlueData = true;
                }

                if ((red != green) || (red != blue))
                {
                    this.colorStrips = true;

                    // Values from https://www.gimp.org/gimp-users-manual/basic/compose.html - GIMP uses
                    // 0.299, 0.587 and 0.114
                    return (byte)Math.Min(255.0, (red * 0.3) + (green * 0.59) + (blue * 0.11));
                }

                return red;
        }
    }
    /// <summary>
    /// Follows the same rules for 16-bit values and is used for palette colours and 48-bit pixels.
    /// Equal channels such as (1000, 1000, 1000) return 1000 without marking the image as colour.
    /// </summary>
    private ushort ConvertToGrayscale(ushort red, ushort green, ushort blue)
    {
        switch (this.channelIndex)
        {
            case 0:
                if (red > 0)
                {
                    gotRedData = true;
                }
                return red;
                case 1:
                    if (green > 0)
                    {
                        gotGreenData = true;
                    }
                    return green;
                case 2:
                    if (blue > 0)
                    {
                        gotBlueData = true;
                    }
                    return blue;
                default:
                    if (red > 0)
                    {
                        gotRedData = true;
                    }
                    if (green > 0)
                    {
                        gotGreenData = true;
                    }
                    if (blue > 0)
                    {
                        gotBlueData = true;
                    }
                    if ((red != green) || (red != blue))
                    {
                        this.colorStrips = true;

                        // Values from https://www.gimp.org/gimp-users-manual/basic/compose.html - GIMP uses
                        // 0.299, 0.587 and 0.114
                        return (ushort)Math.Min(65535.0, (red * 0.3) + (green * 0.59) + (blue * 0.11));
                    }
                    return red;
        }
        
    }

    /// <summary>
    /// Red, green and blue are 16-bit values at byte offsets 0, 2 and 4 within each pixel, and the
    /// stride of 6 plus the extra bytes skips extra samples.
    /// </summary>
    private void ReadTileTripleWords(Stream stripsStream, int startX, int endX, int startY, int endY,
        int extraBytesPerPixel)
    {
        int bytesPerPixel = 6 + extraBytesPerPixel;
        var stripRowSize = ((1 + endX - startX) * bytesPerPixel); // Strips are padded to byte edges

        // Only read actual pixels for rendering
        endX = Math.Min(endX, this.imageMemory.Width - 1);

        var stripRow = new byte[stripRowSize];
        for (var stripY = startY; stripY <= endY; ++stripY)
        {
            stripsStream.ReadAtLeast(stripRow, stripRowSize, false);
            if (stripY >= this.imageMemory.Height)
            {
                // Data outside the image, but inside the padded strip, is ignored
                continue;
            }

            var bytesOffset = 0;
            for (var x = startX; x <= endX; ++x)
            {
                var bytesOffset2 = bytesOffset;
                ushort redPixel = this.byteOrdering.ToUInt16(stripRow, bytesOffset);
                bytesOffset2 += 2;
                var greenPixel = this.byteOrdering.ToUInt16(stripRow, bytesOffset2);
                bytesOffset2 += 2;
                var bluePixel = this.byteOrdering.ToUInt16(stripRow, bytesOffset2);
                
                var value = this.ConvertToGrayscale(redPixel, greenPixel, bluePixel);
                this.imageMemory.SetPixelValueUnchecked(value, x, stripY);
                bytesOffset += bytesPerPixel;
            }
        }
    }

    /// <summary>
    /// Each byte indexes the palette, and the entry is masked to its low 8 bits.
    /// ForcePaletteInto8Bits has already shifted wide palettes down by this point.
    /// </summary>
    private void ReadTilePaletteBytes(Stream stripStream, int startX, int endX, int startY, int endY)
    {
        var stripRowSize = 1 + endX - startX; // Strips are padded to byte edges

        // Only read actual pixels for rendering
        endX = Math.Min(endX, this.imageMemory.Width - 1);

        var stripRow = new byte[stripRowSize];
        for (var stripY = startY; stripY <= endY; ++stripY)
        {
            stripStream.ReadAtLeast(stripRow, stripRowSize, false);
            if (stripY >= this.imageMemory.Height)
            {
                // Data outside the image, but inside the padded strip, is ignored
                continue;
            }

            for (var x = startX; x <= endX; ++x)
            {
                this.imageMemory.SetPixelValueUnchecked((byte)(this.palette[stripRow[x - startX]] & 0xff), x, stripY);
            }
        }
    }

    /// <summary>
    /// Each 16-bit index is decoded with the file's byte order, and the palette entry is stored
    /// without masking.
    /// </summary>
    private void ReadTilePaletteWords(Stream stripStream, int startX, int endX, int startY, int endY)
    {
        var stripRowSize = (1 + endX - startX) * 2; // Strips are padded to byte edges

        // Only read actual pixels for rendering
        endX = Math.Min(endX, this.imageMemory.Width - 1);

        var stripRow = new byte[stripRowSize];
        for (var stripY = startY; stripY <= endY; ++stripY)
        {
            stripStream.ReadAtLeast(stripRow, stripRowSize, false);
            if (stripY >= this.imageMemory.Height)
            {
                // Data outside the image, but inside the padded strip, is ignored
                continue;
            }

            var byteOffset = 0;
            for (var x = startX; x <= endX; ++x)
            {
                var value = this.palette[this.byteOrdering.ToUInt16(stripRow, byteOffset)];
                this.imageMemory.SetPixelValueUnchecked(value, x, stripY);
                byteOffset += 2;
            }
        }
    }

    /// <summary>
    /// Only the first directory is read: a 2-byte entry count followed by that many 12-byte entries
    /// read back to back. A short read raises "IncompleteBlock".
    /// </summary>
    private void ReadDirectory()
    {
        this.stream.Position = this.directoryOffset;

        byte[] directoryHeader = new byte[2];
        if (this.stream.Read(directoryHeader, 0, directoryHeader.Length) != directoryHeader.Length)
        {
            throw new ImageLoadException("IncompleteBlock");
        }

        var numberOfEntries = this.byteOrdering.ToUInt16(directoryHeader, 0);

        for (var entryIndex = 0; entryIndex < numberOfEntries; ++entryIndex)
        {
            this.ReadDirectoryEntry();
        }
    }

    /// <summary>
    /// Entry layout: bytes 0 and 1 hold the tag id, bytes 2 and 3 the type, bytes 4 to 7 the count,
    /// and bytes 8 to 11 either the value itself or its offset, stored raw for later decoding.
    /// </summary>
    private void ReadDirectoryEntry()
    {
        var tagBlock = new byte[12];
        if (this.stream.Read(tagBlock, 0, tagBlock.Length) != tagBlock.Length)
        {
            throw new ImageLoadException("IncompleteBlock");
        }

        var tag = (TagId)this.byteOrdering.ToUInt16(tagBlock, 0);
        var type = (TiffType)this.byteOrdering.ToUInt16(tagBlock, 2);
        var count = this.byteOrdering.ToUInt32(tagBlock, 4);
        var offset = this.byteOrdering.ToUInt32(tagBlock, 8);

        this.tiffTags[tag] = new Tag(type, count, offset);
    }

    /// <summary>
    /// Only the first header byte and bytes 4 to 7 are used; the offset is decoded with the byte
    /// order just chosen.
    /// </summary>
    private void ReadHeader()
    {
        this.stream.Position = 0;

        var header = new byte[8];
        if (this.stream.Read(header, 0, header.Length) != header.Length)
        {
            throw new ImageLoadException("IncompleteHeader");
        }

        if (header[0] == motorolaFlag)
        {
            this.byteOrdering = ByteOrdering.Motorola;
        }
        else
        {
            this.byteOrdering = ByteOrdering.Intel;
        }

        this.directoryOffset = this.byteOrdering.ToUInt32(header, 4);
    }

    /// <summary>
    /// A single value must sit inline in the offset field; any count other than 1 raises
    /// "CorruptData".
    /// </summary>
    private long ReadNumericValue(Tag tag)
    {
        if (tag.Count != 1)
        {
            throw new ImageLoadException("CorruptData");
        }

        return ConvertNumericValue(tag.TiffType, tag.Offset);
    }

    private long? ReadOptionalNumericValue(TagId tagId)
    {
        if (!this.tiffTags.ContainsKey(tagId))
        {
            return null;
        }

        return this.ReadNumericValue(this.tiffTags[tagId]);
    }

    /// <summary>
    /// A count of 1 is decoded inline, and everything else goes through ReadManyNumericValues, so a
    /// count of 0 gives an empty array.
    /// </summary>
    private long[] ReadNumericValues(Tag tag)
    {
        if (tag.Count == 1)
        {
            return new[] { ConvertNumericValue(tag.TiffType, tag.Offset) };
        }

        return this.ReadManyNumericValues(tag);
    }

    private long[] ReadOptionalNumericValues(TagId tagId)
    {
        if (!this.tiffTags.ContainsKey(tagId))
        {
            return null;
        }

        return this.ReadNumericValues(this.tiffTags[tagId]);
    }

    /// <summary>
    /// Rationals are always read from the stream: 8 bytes each, as two signed 32-bit values, after
    /// a range check on the whole span.
    /// </summary>
    private RationalNumber[] ReadManyRationalValues(Tag tag)
    {
        this.EnsureWithinStream(tag.Offset, (long)tag.Count * 8);
        RationalNumber[] values = new RationalNumber[(int)tag.Count];
        var offset = tag.Offset;
        for (int valueIndex = 0; valueIndex < (int)tag.Count; ++valueIndex)
        {
            var numerator = (int)this.ReadNumericValue(TiffType.Slong, ref offset);
            var denominator = (int)this.ReadNumericValue(TiffType.Slong, ref offset);
            values[valueIndex] = new RationalNumber(numerator, denominator);
        }

        return values;
    }

    /// <summary>
    /// When the values total at most 4 bytes, they are unpacked from the offset field itself. Each
    /// step shifts by one value's width so the next value lands where the LeadingBytes decoders
    /// read; two Shorts shift by 16 bits. Larger sets are range-checked and read one after another
    /// from the stream.
    /// </summary>
    private long[] ReadManyNumericValues(Tag tag)
    {
        if ((long)tag.Count * tag.SizeOfType > 4)
        {
            this.EnsureWithinStream(tag.Offset, (long)tag.Count * tag.SizeOfType);
        }

        var values = new long[(int)tag.Count];

        var offset = tag.Offset;
        var size = tag.SizeOfType;
        if (((int)tag.Count * size) <= 4)
        {
            // *All* ye need to know about this, is that it works
            for (int valueIndex = 0; valueIndex < (int)tag.Count; ++valueIndex)
            {
                values[valueIndex] = ConvertNumericValue(tag.TiffType, offset);
                offset = this.byteOrdering == ByteOrdering.Motorola ? offset << (8 * size) : offset >> (8 * size); // Next one into the leading bytes
            }
        }
        else
        {
            for (int valueIndex = 0; valueIndex < (int)tag.Count; ++valueIndex)
            {
                values[valueIndex] = this.ReadNumericValue(tag.TiffType, ref offset);
            }
        }

        return values;
    }

    /// <summary>
    /// Applies the same inline-versus-stream rule to raw bytes. The inline path takes each byte
    /// from the leading position and then shifts by the type's width.
    /// </summary>
    private byte[] ReadByteValues(Tag tag)
    {
        if ((long)tag.Count * tag.SizeOfType > 4)
        {
            this.EnsureWithinStream(tag.Offset, (long)tag.Count * tag.SizeOfType);
        }

        var length = (int)tag.Count * tag.SizeOfType;
        var values = new byte[length];

        var offset = tag.Offset;
        var size = tag.SizeOfType;
        if (((int)tag.Count * size) <= 4)
        {
            for (int valueIndex = 0; valueIndex < length; ++valueIndex)
            {
                values[valueIndex] = this.byteOrdering.LeadingBytesToByte(offset);
                offset = this.byteOrdering == ByteOrdering.Motorola ? offset << (8 * size) : offset >> (8 * size); // Next one into the leading bytes
            }
        }
        else
        {
            for (int valueIndex = 0; valueIndex < length; ++valueIndex)
            {
                values[valueIndex] = this.Read(ref offset, 1, this.byteOrdering.ToByte);
            }
        }

        return values;
    }

    /// <summary>
    /// Reads two signed 32-bit values at the tag's offset; unlike the array version, it checks
    /// neither range nor count.
    /// </summary>
    private RationalNumber ReadRationalValue(Tag tag)
    {
        var offset = tag.Offset;
        var numerator = (int)this.ReadNumericValue(TiffType.Slong, ref offset);
        var denominator = (int)this.ReadNumericValue(TiffType.Slong, ref offset);
        return new RationalNumber(numerator, denominator);
    }

    private RationalNumber ReadOptionalRationalValue(TagId tagId)
    {
        if (!this.tiffTags.ContainsKey(tagId))
        {
            return null;
        }

        return this.ReadRationalValue(this.tiffTags[tagId]);
    }

    /// <summary>
    /// Reads one value of the given type at the offset and advances the offset by its width, so
    /// repeated calls walk through an array.
    /// </summary>
    private long ReadNumericValue(TiffType tiffType, ref uint offset)
    {
        switch (tiffType)
        {
            case TiffType.Byte:
                return this.Read(ref offset, 1, this.byteOrdering.ToByte);
            case TiffType.Sbyte:
                return this.Read(ref offset, 1, this.byteOrdering.ToSByte);
            case TiffType.Short:
                return this.Read(ref offset, 2, this.byteOrdering.ToUInt16);
            case TiffType.Sshort:
                return this.Read(ref offset, 2, this.byteOrdering.ToInt16);
            case TiffType.Long:
                return this.Read(ref offset, 4, this.byteOrdering.ToUInt32);
            case TiffType.Slong:
                return this.Read(ref offset, 4, this.byteOrdering.ToInt32);
            default:
                throw new ImageLoadException("UnsupportedFormat");
        }
    }

    /// <summary>
    /// Decodes a value packed in the offset field. Types other than the six integer types raise
    /// "UnsupportedFormat".
    /// </summary>
    private long ConvertNumericValue(TiffType tiffType, uint value)
    {
        switch (tiffType)
        {
            case TiffType.Byte:
                return this.byteOrdering.LeadingBytesToByte(value);
            case TiffType.Sbyte:
                return this.byteOrdering.LeadingBytesToSByte(value);
            case TiffType.Short:
                return this.byteOrdering.LeadingBytesToUInt16(value);
            case TiffType.Sshort:
                return this.byteOrdering.LeadingBytesToInt16(value);
            case TiffType.Long:
                return this.byteOrdering.LeadingBytesToUInt32(value);
            case TiffType.Slong:
                return this.byteOrdering.LeadingBytesToInt32(value);
            default:
                throw new ImageLoadException("UnsupportedFormat");
        }
    }

    /// <summary>
    /// Rejects a negative offset or length, a length above int.MaxValue, and any span that ends
    /// past the stream.
    /// </summary>
    private void EnsureWithinStream(long offset, long length)
    {
        if (offset < 0 || length < 0 || length > int.MaxValue || offset + length > this.stream.Length)
        {
            throw new ImageLoadException("CorruptData");
        }
    }

    delegate T ConvertBytes<T>(byte[] buffer, int offset);
    /// <summary>
    /// Seeks to the offset on every call, so callers may interleave reads; it advances the caller's
    /// offset by size and converts the bytes just read.
    /// </summary>
    private T Read<T>(ref uint valueOffset, int size, ConvertBytes<T> conversion)
    {
        byte[] data = new byte[size];
        this.stream.Position = valueOffset;
        valueOffset += (uint)size;
        this.stream.Read(data, 0, size);
        return conversion(data, 0);
    }
}
