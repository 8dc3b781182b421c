/*
 * Parses text made of lines and separates the lines that start with "UNSEP_CHANNEL", whose values
 * are kept as an editable list of image paths, from all other lines. ToString rebuilds the text
 * with the other lines first, followed by the paths renumbered from 1 in their stored order.
 * Original channel numbers and line interleaving are therefore not preserved: "UNSEP_CHANNEL3=a"
 * read first is written back as "UNSEP_CHANNEL1=a".
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using CALTADEX.f;

namespace CALTADEX.GxP.Client
{
    public class DSFile
    {
        String[] fluff;
        String[] images;

        public DSFile(String content)
        {
            // Splitting on both CR and LF turns each CRLF into an empty entry, and this filter
            // drops it along with any blank lines.
            var lines = content.Split('\r', '\n')
                .Where(x => x.Length > 0).ToArray();
            images = (from line in lines where isPathLine(line) select removeUnsep(line)).ToArray();
            fluff = (from line in lines where !isPathLine(line) select line).ToArray();
        }

        /// <summary>
        /// Index is zero-based over the paths. The setter replaces a path but cannot change how
        /// many there are.
        /// </summary>
        public String this[int n]
        {
            get { return images[n]; }
            set { images[n] = value; }
        }

        public int numImages
        { get { return images.Length; } }

        public override string ToString()
        {
            return string.Join(Environment.NewLine, fluff.Concat(imagesAsIniLines));
        }

        IEnumerable<String> imagesAsIniLines
        {
            get
            {
                return images.Select((i, idx) => string.Format("UNSEP_CHANNEL{0}={1}", idx + 1, i));
            }
        }

        static bool isPathLine(String line)
        {
            return line.StartsWith("UNSEP_CHANNEL");
        }
        static String removeUnsep(String line)
        {
            // Takes the text after the first '=', so a value may itself contain '='. A line with no
            // '=' throws.
            return line.Split('=', 2).ElementAt(1);
        }
    }
}
