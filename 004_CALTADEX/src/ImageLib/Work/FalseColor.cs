/*
 * Builds named colour maps, each a function from a scalar to an rgb colour, by linear
 * interpolation between colour stops. lerpv spaces its colours evenly from 0 to 1 and passes them
 * to lerps. lerps returns a closure that finds the segment holding the input and blends that
 * segment's two end colours per channel with lerp. The closures are built once, when the named
 * table is initialised, and find looks one up by name, falling back to blackOnWhite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CALTADEX.f;

namespace CALTADEX.ImageLib.Work
{
    public static class FalseColor
    {
        /// <summary>
        /// Weights b by pos and a by the remainder, then rounds; with a = 0, b = 255 and pos = 0.5
        /// the sum is 127.5, which Math.Round's default round-to-even turns into 128.
        /// </summary>
        private static int lerp(int a, int b, double pos) =>
            (int)Math.Round(b * pos + a * (1.0 - pos));

        private struct stop_t
        {
            public double pos { get; set; }
            public rgb color { get; set; }
        }

        /// <summary>
        /// Stops must be sorted by pos; inputs below the first stop give the first colour, and
        /// inputs at or above the last stop give the last colour.
        /// </summary>
        private static Func<double, rgb> lerps(params stop_t[] stops) =>
             (v) =>
             {
                 for (int i = 0; i < stops.Length; ++i)
                 {
                     // The first stop strictly greater than v ends the segment, so the previous
                     // stop's pos is at most v and the span is never zero; when two stops share a
                     // pos, a value equal to it skips both and starts from the second, giving a
                     // hard edge.
                     if (stops[i].pos > v)
                     {
                         if (i == 0)
                             return stops[0].color;
                         double mix = (v - stops[i - 1].pos) / (stops[i].pos - stops[i - 1].pos);
                         return new rgb(
                             lerp(stops[i - 1].color.r, stops[i].color.r, mix),
                             lerp(stops[i - 1].color.g, stops[i].color.g, mix),
                             lerp(stops[i - 1].color.b, stops[i].color.b, mix));
                     }
                 }
                 return stops[stops.Length - 1].color;
             };

        /// <summary>
        /// Stop i sits at i / (n - 1), so three colours land at 0, 0.5 and 1.
        /// </summary>
        private static Func<double, rgb> lerpv(params rgb[] stops) =>
            lerps(stops.Select((c, i) => new stop_t() { pos = i / ((double)(stops.Length - 1)), color = c }).ToArray());

        /// <summary>
        /// Each thresh map repeats one position with two colours to jump from a blue ramp to a red
        /// ramp; in thresh50 an input of 0.25 blends (0,0,64) and (0,0,255) halfway to blue 160,
        /// while 0.5 begins the red ramp at (64,0,0).
        /// </summary>
        public static readonly Dictionary<string, Func<double, rgb>> named = new Dictionary<string, Func<double, rgb>>()
        {
            ["whiteOnBlack"] = lerpv(rgb.black, rgb.white),
            // reversed
            ["blackOnWhite"] = lerpv(rgb.white, rgb.black),
            // fluor appropriate
            ["redOnBlack"] = lerpv(rgb.black, rgb.red),
            ["greenOnBlack"] = lerpv(rgb.black, rgb.green),
            ["blueOnBlack"] = lerpv(rgb.black, rgb.blue),
            ["yellowOnBlack"] = lerpv(rgb.black, rgb.yellow),
            ["cyanOnBlack"] = lerpv(rgb.black, rgb.cyan),
            ["magentaOnBlack"] = lerpv(rgb.black, rgb.magenta),
            // stains
            ["silver"] = lerpv(new rgb(255, 255, 236), new rgb(102, 51, 0)),
            ["coomassie"] = lerpv(new rgb(236, 236, 255), new rgb(0, 0, 0)),
            // repeating colors
            ["false1"] = lerpv(new rgb(0, 0, 255), new rgb(0, 255, 0), new rgb(255, 0, 0)),
            ["false2"] = lerpv(new rgb(255, 255, 0), new rgb(255, 0, 255), new rgb(0, 255, 255)),
            ["false3"] = lerpv(new rgb(0, 0, 0), 
                new rgb(255, 0, 0), new rgb(255, 255, 0),
                new rgb(0, 0, 255), new rgb(0, 255, 255), 
                new rgb(255,255,255)),
            ["thresh10"] = lerps(
                new stop_t {pos = 0.0, color = new rgb(0,0,64)},
                new stop_t {pos = 0.1, color = new rgb(0,0,255)},
                new stop_t {pos = 0.1, color = new rgb(64,0,0)},
                new stop_t {pos = 1.0, color = new rgb(255,0,0)}),
            ["thresh25"] = lerps(
                new stop_t {pos = 0.0, color = new rgb(0,0,64)},
                new stop_t {pos = 0.25, color = new rgb(0,0,255)},
                new stop_t {pos = 0.25, color = new rgb(64,0,0)},
                new stop_t {pos = 1.0, color = new rgb(255,0,0)}),
            ["thresh50"] = lerps(
                new stop_t {pos = 0.0, color = new rgb(0,0,64)},
                new stop_t {pos = 0.5, color = new rgb(0,0,255)},
                new stop_t {pos = 0.5, color = new rgb(64,0,0)},
                new stop_t {pos = 1.0, color = new rgb(255,0,0)}),
            ["thresh75"] = lerps(
                new stop_t {pos = 0.0, color = new rgb(0,0,64)},
                new stop_t {pos = 0.75, color = new rgb(0,0,255)},
                new stop_t {pos = 0.75, color = new rgb(64,0,0)},
                new stop_t {pos = 1.0, color = new rgb(255,0,0)}),
            ["thresh90"] = lerps(
                new stop_t {pos = 0.0, color = new rgb(0,0,64)},
                new stop_t {pos = 0.9, color = new rgb(0,0,255)},
                new stop_t {pos = 0.9, color = new rgb(64,0,0)},
                new stop_t {pos = 1.0, color = new rgb(255,0,0)})
        };

        /// <summary>
        /// A subset of four keys from named, leaving out yellowOnBlack and magentaOnBlack.
        /// </summary>
        public static readonly string[] fluors = new string[] { "redOnBlack", "greenOnBlack", "blueOnBlack", "cyanOnBlack" };

        public static Func<double, rgb> find(string name) => named.ContainsKey(name) ? named[name] : named["blackOnWhite"];
    }
}
