/*
 * Stores payloads as zip files named after their ID. Each file is looked for first in the payload
 * subfolder of the secure folder and then on each archive volume in order. Every write, read, hash
 * and length call resolves its path this way, and any IOException is turned into an
 * ApplicationException that names the payload.
 */
using System;
using System.IO;
using System.Linq;
using CALTADEX.GxP.SQL;
using CALTADEX.GxP.Lib;

namespace CALTADEX.GxP {
   public class DBFSPayloads : IDBPayloadAccess {
      public DBFSPayloads(string folder, string[] archiveVolumes) {
         secureFolder = folder;
         // A null volume list becomes empty, so path can always enumerate it.
         this.archiveVolumes = archiveVolumes ?? Array.Empty<string>();
      }
      public readonly static string payloadFolder = "payload";
      public string secureFolder { get; private set; }
      public string[] archiveVolumes { get; private set; }

      /// <summary>
      /// When no file exists anywhere, the local path is returned, so new payloads are written into
      /// the secure folder. A payload found only on an archive volume is opened there, even for
      /// writing.
      /// </summary>
      private string path(string pid) {
         var file = pid + ".zip";

         var local = Path.Combine(secureFolder, payloadFolder, file);
         if (File.Exists(local)) {
            return local;
         }

         return archiveVolumes
               .Select(x => Path.Combine(x, file))
               .FirstOrDefault(x => File.Exists(x)) ?? local;
      }

      public Stream writePayload(string payloadID) {
         return rethrowIOExceptions(payloadID, () => File.OpenWrite(path(payloadID)));
      }

      public Stream readPayload(string payloadID) {
         return rethrowIOExceptions(payloadID, () => File.OpenRead(path(payloadID)));
      }

      public string hash(string payloadID) {
         return rethrowIOExceptions(payloadID, () => CFRCrypto.fileHash(path(payloadID)));
      }

      public long payloadLength(string payloadID) {
         return rethrowIOExceptions(payloadID, () => new FileInfo(path(payloadID)).Length);
      }

      /// <summary>
      /// FileNotFoundException and DirectoryNotFoundException derive from IOException, so a missing
      /// file ends up here. Other exception types pass through unchanged.
      /// </summary>
      static T rethrowIOExceptions<T>(string payloadID, Func<T> f) {
         try {
            return f();
         } catch (IOException e) {
            throw new ApplicationException($"Payload file missing ({payloadID})", e);
         }
      }
   }
}
