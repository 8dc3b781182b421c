/*
 * Builds a 24-bit RGB image from one or more image components. Each pixel value is normalised
 * against the component's lo–hi range, clamped to 0–1 and coloured through the component's
 * false-colour spectrum. The colours of all components are added into one shared buffer, so
 * overlapping components blend additively and saturate at 255. The bitmapSource overloads wrap
 * that buffer in a frozen 96-dpi Rgb24 BitmapSource. The single-image overload picks its range
 * with HistogramAnalysis.autoLevels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;
using CALTADEX.ImageKit;

namespace CALTADEX.UIKit {
	/// <summary>
	/// Pixels are stored row by row at 3 bytes each in R, G, B order, so a row is width*3 bytes.
	/// </summary>
	public sealed class BitmapRender {
		public int width { get; private set; }
		public int height { get; private set; }
		public byte[] rgb_bytes { get; private set; }

		public BitmapRender(int w, int h, byte[] data) {
			width = w;
			height = h;
			rgb_bytes = data;
		}
	}
	public static class ImageMemoryRenderer {
		/// <summary>
		/// The output takes the largest width and height among the components. An empty sequence
		/// makes Max throw.
		/// </summary>
		public static BitmapRender bitmapRender(IEnumerable<imageComponent_t> imageComponents) {
			int w = imageComponents.Max(x => x.imageMemory.Width);
			int h = imageComponents.Max(x => x.imageMemory.Height);
			return bitmapRender(w, h, imageComponents);
		}
		public static BitmapRender bitmapRender(int outw, int outh, IEnumerable<imageComponent_t> imageComponents) {
			byte[] rgb = new byte[outw * outh * 3];
			foreach(imageComponent_t component in imageComponents.ToArray()) {
				Func<double, Colori> cspec = FalseColorMapper.mapFromDisplaySettings(component.colorSpectrum);
				int _rmax = component.range.hi;
				int _rmin = component.range.lo;
				for(int y = 0; y < outh; y++) {
					for(int x = 0; x < outw; x++) {
						double v = component.imageMemory.GetPixelValueS(x, y);
						// With lo 100 and hi 300, a pixel of 200 gives 0.5. A pixel of 50 gives
						// -0.25, which the next step clamps to 0.
						v = (v - _rmin) / (_rmax - _rmin);
						v = clamp01(v);
						// For outw 4, the pixel x=2, y=1 starts at 1*12+6 = 18.
						int rgb_off = y * outw * 3 + x * 3;
						Colori c = cspec(v);
						// Adds onto earlier components: 200 plus 100 gives 300, which is stored as
						// 255.
						rgb[rgb_off] = clamp0255(rgb[rgb_off] + c.r);
						rgb[rgb_off + 1] = clamp0255(rgb[rgb_off + 1] + c.g);
						rgb[rgb_off + 2] = clamp0255(rgb[rgb_off + 2] + c.b);
					}
				}
			}
			return new BitmapRender(outw, outh, rgb);
		}

		private static byte clamp0255(double p) {
			return (byte)(p > 255 ? 255.0 : p);
		}

		private static double clamp01(double p) {
			return p > 1.0 ? 1.0 : p < 0.0 ? 0.0 : p;
		}

		internal static Imaging.BitmapSource bitmapSource(ImageMemory img) {
			return bitmapSource(img.Width, img.Height, new imageComponent_t[]{ new imageComponent_t {
				imageMemory = img,
				range = HistogramAnalysis.autoLevels(img),
				colorSpectrum = colorSpectrum_t.def
			} });
		}

		internal static Imaging.BitmapSource bitmapSource(int w,int h,IEnumerable<imageComponent_t> components) {
			BitmapRender bitmap = bitmapRender(w, h, components);
			Imaging.BitmapSource source = Imaging.BitmapSource.Create(w, h, 96, 96,
				System.Windows.Media.PixelFormats.Rgb24, null, bitmap.rgb_bytes, w * 3);
			// Freezing makes the bitmap immutable and usable from threads other than the one that
			// created it.
			source.Freeze();
			return source;
		}

		/// <summary>
		/// Returns null for a null or empty sequence instead of letting Max throw.
		/// </summary>
		internal static Imaging.BitmapSource bitmapSource(IEnumerable<imageComponent_t> components) {
			if(components != null && components.Any()) {
				int w = components.Max(i => i.imageMemory.Width);
				int h = components.Max(i => i.imageMemory.Height);
				BitmapRender bitmap = bitmapRender(w, h, components);
				Imaging.BitmapSource source = Imaging.BitmapSource.Create(w, h, 96, 96,
					System.Windows.Media.PixelFormats.Rgb24, null, bitmap.rgb_bytes, w * 3);
				source.Freeze();
				return source;
			}
			return null;
		}
	}
}
