namespace CALTADEX.ImageLib.TIFF
{
    /// <summary>
    /// TIFF tag numbers used by the reader and writer (TIFF 6.0 baseline and extension tags, plus
    /// the private tags of the instruments this library reads).
    /// </summary>
    public enum TagID : uint
    {
        ImageWidth = 256,
        ImageLength = 257,
        BitsPerSample = 258,
        Compression = 259,
        PhotometricInterpretation = 262,
        ImageDescription = 270,
        Make = 271,
        Model = 272,
        StripOffsets = 273,
        SamplesPerPixel = 277,
        RowsPerStrip = 278,
        StripByteCounts = 279,
        MinSampleValue = 280,
        MaxSampleValue = 281,
        XResolution = 282,
        YResolution = 283,
        PlanarConfiguration = 284,
        GreyResponseUnit = 290,
        GreyResponseCurve = 291,
        ResolutionUnit = 296,
        Software = 305,
        DateTime = 306,
        Predictor = 317,
        TileWidth = 322,
        ExtraSamples = 338,
        SampleFormat = 339,
        MolecularDynamicsFileTag = 33445,
        MolecularDynamicsScalePixel = 33446,
        MolecularDynamicsPreparationDate = 33450,
        MolecularDynamicsPreparationTime = 33451,
        MolecularDynamicsFileUnits = 33452,
        MelanieOD = 36864,
        /// <summary>Private tag holding the edit history text (a number in the private range).</summary>
        TL_ED_HISTORY = 65000,
        MimeraHash = 65280,
        /// <summary>Not a file tag: the reader records the file offset of the MimeraHash bytes under it (a number above every 16-bit tag).</summary>
        MimeraHashLocation = 0x10000,
    }

    /// <summary>TIFF 6.0 field types.</summary>
    public enum TiffType : ushort
    {
        @byte = 1,
        ascii = 2,
        word = 3,
        dword = 4,
        rational = 5,
        signedbyte = 6,
        undefine = 7,
        signedshort = 8,
    }
}
