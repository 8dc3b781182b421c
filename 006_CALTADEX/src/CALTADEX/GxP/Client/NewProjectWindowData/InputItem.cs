/*
 * Holds one chosen input file and its hash verification result; each read-only flag tests one
 * Verification value, and None is read as still verifying.
 */
using CALTADEX.ImageLib.Mimera;

namespace CALTADEX.GxP.Client.NewProjectWindowData;

public class InputItem
{
    public string filename { get; set; }
    public MimeraHash.Verification hashVerification { get; set; }

    public bool verifying => hashVerification == MimeraHash.Verification.None;
    public bool verified => hashVerification == MimeraHash.Verification.Verified;
    public bool notverified => hashVerification == MimeraHash.Verification.NotVerified;
    public bool verificationna => hashVerification == MimeraHash.Verification.NotApplicable;
    public bool verificationFailOverride { get; set; }
}
