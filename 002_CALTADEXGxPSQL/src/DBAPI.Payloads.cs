/*
 * Packs byte ranges into a zip archive in the payload store and records the hash the store returns
 * as a GxPPayload. pushPayload makes a new GUID id and calls writeFilesToPayload, which relies on
 * secureFolder from the DBAPI constructor.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP.SQL {
public partial class DBAPI
{
    public static readonly string reportPrefixData = "data-";
    public static readonly string reportPrefixAudit = "audit-";

    public class FileContent
    {
        public string name { get; set; }
        public byte[] content { get; set; }
        /// <summary>
        /// Only contentLength bytes starting at contentOffset are zipped, not the whole array.
        /// </summary>
        public int contentOffset { get; set; }
        public int contentLength { get; set; }
    }

    public string writeFilesToPayload(string payloadID, IEnumerable<FileContent> files)
    {
        using (var stream = secureFolder.writePayload(payloadID)) {
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create)) {
                foreach (var file in files) {
                    // Path.GetFileName drops any folder part, so files with the same name in
                    // different folders give same-named entries.
                    var entry = archive.CreateEntry(Path.GetFileName(file.name));
                    using (var data = new MemoryStream(file.content, file.contentOffset, file.contentLength)) {
                        using (var d = entry.Open()) {
                            data.CopyTo(d);
                        }
                    }
                }
            }
        }
        return secureFolder.hash(payloadID);
    }

    public GxPPayload pushPayload(string user, DateTime timestamp, IEnumerable<FileContent> files)
    {
        var payloadID = Guid.NewGuid().ToString();
        var hash = writeFilesToPayload(payloadID, files);

        return new GxPPayload() {
            hash = hash,
            timestamp = timestamp,
            id = payloadID,
            user = user,
        };
    }
}

}
