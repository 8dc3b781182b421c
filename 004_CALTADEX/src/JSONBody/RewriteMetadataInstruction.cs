namespace CALTADEX.JSONBody {
/// <summary>/remeta: the TIFF file to rewrite and the metadata (tag number to text) to set on its pages.</summary>
public class RewriteMetadataInstruction {
	public string path { get; set; }
	public System.Collections.Generic.Dictionary<string,string> metadata { get; set; }
}
}
