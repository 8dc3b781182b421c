namespace PdfSharp
{
    /// <summary>
    /// Message identifiers; entries after SampleMessage1 take implicit values, so inserting a
    /// member shifts every later value.
    /// </summary>
    enum PSMsgID
    {
        SampleMessage1 = 0,
        SampleMessage2,
        NameMustStartWithSlash,

        /// <summary>
        /// A PDF document that is to be opened with the PdfSharp.Pdf.IO.PdfReader 
        /// class must be encrypted with the standard security handler using either a
        /// user password or an owner password.
        /// A PDF document that has no security handler or a public key security handler
        /// cannot be opened with the PdfReader class.
        /// </summary>
        UserOrOwnerPasswordRequired,

        /// <summary>
        /// PdfSharp: Unexpected token.
        /// </summary>
        UnexpectedToken,
        /// <summary>
        /// Added last so earlier identifiers keep their values.
        /// </summary>
        UnknownEncryption,
    }
}
