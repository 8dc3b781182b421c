/*
 * Turns a Page into single-value pixel readers: functions of a page and coordinates that return an
 * int. A reader can give one channel, a weighted luminance, or closeness to a reference colour.
 * pixelInterpNamed maps the string constants to these readers and wraps some in invert, which
 * flips values around maxVal. availableProcessors lists the same twelve names that the switch
 * recognises.
 */
using System;

namespace CALTADEX.ImageLib.Work
{
    public static class PixelInterp
    {
        // not a per-pixel interpreter; inverts another interpreter
        public static Func<Page, int, int, int> invert(int maxVal, Func<Page, int, int, int> src)
        {
            // Out-of-range coordinates return -1 without calling src; otherwise, with maxVal 255
            // and src giving 55, the result is 200.
            return (page, x, y) =>
            {
                if (x < 0 || y < 0 || x >= page.width || y >= page.height)
                    return -1;
                else
                    return maxVal - src(page, x, y);
            };
        }


        // main
        public static readonly string zeroIsBackground = "zero-background";
        public static int grey(Page page, int x, int y)
        {
            return page.grey(x, y, 0);
        }

        // rgb, approximate luminence, y' = 0.299r' + 0.587g' + 0.114b'
        // where r' = r/255, etc
        public static readonly string zeroIsSignal = "zero-signal";
        public static readonly string rgbToGrey = "rgbToGrey";
        public static int rgb(Page page, int x, int y)
        {
            // Weights channels 0, 1 and 2 by 0.30, 0.59 and 0.11 and truncates; channels 100, 200
            // and 50 give 153.5, which is returned as 153.
            return (int)((page.grey(x, y, 0) * 0.30) + (page.grey(x, y, 1) * 0.59) + (page.grey(x, y, 2) * 0.11));
        }

        public static readonly string rgbToGreyInv = "rgbToGreyInv";

        // solid colors
        public static readonly string rgbToGreySelectBlue = "rgbToGreySelectBlue";
        /// <summary>
        /// Returns channel 0 alone.
        /// </summary>
        public static int r(Page page, int x, int y)
        {
            return page.grey(x, y, 0);
        }

        public static readonly string rgbToGreySelectBlueInv = "rgbToGreySelectBlueInv";

        public static readonly string rgbToGreySelectGreen = "rgbToGreySelectGreen";
        public static int g(Page page, int x, int y)
        {
            return page.grey(x, y, 1);
        }

        public static readonly string rgbToGreySelectGreenInv = "rgbToGreySelectGreenInv";

        public static readonly string rgbToGreySelectRed = "rgbToGreySelectRed";
        public static int b(Page page, int x, int y)
        {
            return page.grey(x, y, 2);
        }

        public static readonly string rgbToGreySelectRedInv = "rgbToGreySelectRedInv";

        // special polarization mappings
        public static Func<Page, int, int, int> polarize(int maxVal, int[] colorVector)
        {
            // cm is the diagonal of the cube with side maxVal, sqrt(3) * maxVal, the largest
            // distance two colours can have when their channels lie within 0 to maxVal, so vm / cm
            // then stays between 0 and 1.
            var cm = Math.Sqrt((maxVal * maxVal) + (maxVal * maxVal) + (maxVal * maxVal));
            return (page, x, y) =>
            {
                var r = page.grey(x, y, 0);
                var g = page.grey(x, y, 1);
                var b = page.grey(x, y, 2);
                var vm = Math.Sqrt(
                    (colorVector[0] - r) * (colorVector[0] - r) +
                    (colorVector[1] - g) * (colorVector[1] - g) +
                    (colorVector[2] - b) * (colorVector[2] - b)
                    );
                // A pixel equal to colorVector scores maxVal, and the score falls linearly with
                // distance; with maxVal 255 and a distance of cm / 2 the result is 127.5,
                // truncated to 127.
                return (int)(maxVal - maxVal * (vm / cm));
            };

        }

        public static readonly string rgbPolarizeWhite = "polarize-white";
        public static readonly string rgbPolarizeBlue = "polarize-blue";

        /// <summary>
        /// The case labels are literals matching the constants above, so changing a constant's
        /// value means changing its case too; an unrecognised name falls back to grey, the same
        /// reader as zero-background.
        /// </summary>
        public static Func<Page, int, int, int> pixelInterpNamed(string name, int maxVal)
        {
            switch (name)
            {
                case "zero-background": return grey;
                case "zero-signal": return invert(maxVal, grey);
                case "rgbToGrey": return rgb;
                case "rgbToGreyInv": return invert(maxVal, rgb);
                case "rgbToGreySelectBlue": return b;
                case "rgbToGreySelectBlueInv": return invert(maxVal, b);
                case "rgbToGreySelectGreen": return g;
                case "rgbToGreySelectGreenInv": return invert(maxVal, g);
                case "rgbToGreySelectRed": return r;
                case "rgbToGreySelectRedInv": return invert(maxVal, r);
                // The reference colour is a fixed fraction of maxVal per channel, truncated to
                // int, so it scales with the image's value range.
                case "polarize-white":
                    return polarize(maxVal, new int[] { 
                        (int)(maxVal * 0.87843137), 
                        (int)(maxVal * 0.890196), 
                        (int)(maxVal * 0.807843) });
                case "polarize-blue":
                    return polarize(maxVal, new int[] {
                        (int)(maxVal * 0.05098039),
                        (int)(maxVal * 0.12941176),
                        (int)(maxVal * 0.22745) });
                default: return grey;
            }
        }

        // all
        public static readonly string[] availableProcessors = new string[] {
            zeroIsBackground, zeroIsSignal, rgbToGrey, rgbToGreyInv,
            rgbToGreySelectBlue, rgbToGreySelectBlueInv, rgbToGreySelectGreen,
            rgbToGreySelectGreenInv, rgbToGreySelectRed, rgbToGreySelectRedInv,
            rgbPolarizeBlue, rgbPolarizeWhite};
    }
}
