namespace CALTADEX.Cy5Import.API {
/// <summary>Metadata of image files on disk.</summary>
public static class Meta {
	/// <summary>
	/// Reads the TIFF file, sets each given metadata entry on every page and writes the file again
	/// in place. Text tags that the writer keeps (270 ImageDescription, 271 Make, 272 Model,
	/// 305 Software, and the edit history) end up in the file.
	/// </summary>
	public static async System.Threading.Tasks.Task Rewrite (JSONBody.RewriteMetadataInstruction ins) {
		ImageLib.Image img = await ImageLib.TIFF.IO.read(ins.path) ;
		foreach (ImageLib.Page p in img.page)
			foreach (var kv in ins.metadata)
				p.metadata[kv.Key] = kv.Value ;
		await ImageLib.TIFF.IO.write(img,ins.path) ;
	}
}
}
