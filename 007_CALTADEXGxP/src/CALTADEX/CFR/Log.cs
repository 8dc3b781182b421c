/*
 * Appends timestamped messages to a per-day log file under the machine-wide application data
 * folder and also echoes them to the console. The normal and verbose entry points both go through
 * the same writer, so verbose messages are not filtered.
 */
using System;
using System.IO;

namespace CALTADEX.CFR {
   public static class Log {
      public static void write(string msg) {
         logger(msg);
      }
      public static void writeVerbose(string msg) {
         logger(msg);
      }
      /// <summary>
      /// Creates the log folder on first use. The file name is built from the local year, month and
      /// day without zero padding.
      /// </summary>
      public static void logger(string msg) {
         var folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Quanorel",
            "GxP",
            "logs");

         if (!Directory.Exists(folder)) {
            Directory.CreateDirectory(folder);
         }

         var d = DateTime.Now;
         var logfile = Path.Combine(folder, $"{d.Year}-{d.Month}-{d.Day}.log");

         // The newline goes before each entry, so a new day file begins with an empty line and its
         // last entry has no trailing newline.
         File.AppendAllText(logfile, "\n" + DateTime.Now.ToString() + " - " + msg);
         Console.WriteLine(msg);
      }


      public static string defaultLogPath() {
         return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "QuanoRel",
            "GxP",
            "Service",
            "log.txt");
      }
   }
}
