/*
 * Supplies shared WPF binding converters as static instances, each built from a lambda taking the
 * bound value and the binding parameter. TLValueConverter routes IValueConverter.Convert to that
 * lambda, and ConvertBack to an optional second lambda. TLMultiValueConverter does the same for
 * multi-bindings. Most visibility converters use negativeVis to let the parameter choose Hidden or
 * Collapsed for the off state. Numeric converters use valueAsDouble to accept boxed numbers or
 * text. TLBrushChooser and ManualDataTemplateSelector are small adapters of the same kind.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Media = System.Windows.Media;
using Imaging = System.Windows.Media.Imaging;
using System.Windows.Data;
using Controls = System.Windows.Controls;

namespace CALTADEX.UIKit {
	public static class Converter {
		/// <summary>
		/// Pass hidden or Hidden to get the inverse reactions for visibility converters
		/// </summary>
		static Visibility negativeVis(object param) {
			if(param == null) {
				return Visibility.Collapsed;
			}
			// The match is case-insensitive through ToLower, so "HIDE" also gives Hidden. Any
			// other text, and any non-string parameter, falls through to Collapsed.
			if(param is string) {
				if(((string)param).ToLower() == "hidden" || ((string)param).ToLower() == "hide") {
					return Visibility.Hidden;
				}
			}
			return Visibility.Collapsed;
		}

		/// <summary>
		/// Boxed int, float and double are unboxed directly. Anything else goes through ToString
		/// and double.TryParse in the current culture, so a boxed long 5 becomes "5" and then 5.0.
		/// Unparseable text returns defaultval.
		/// </summary>
		static double valueAsDouble(object param,double defaultval=0) {
			if(param == null) {
				return defaultval;
			}
			if(param is int) {
				return (int)param;
			} else if(param is float) {
				return (float)param;
			} else if(param is double) {
				return (double)param;
			}
			string text = param is string ? (string)param : param.ToString();
			if(!double.TryParse(text,out double res)) {
				return defaultval;
			}
			return res;
		}
		/// <summary>
		/// The parameter is the number of decimal places. With parameter "2" and value 1234.5, an
		/// en-US culture gives "1,234.50". The value must be a boxed double or the cast throws.
		/// Null and negative values show "-". NaN is not below zero, so it is formatted and prints
		/// the "---" NaNSymbol.
		/// </summary>
		public static readonly TLValueConverter NumberValueConverter = new TLValueConverter(
			code: (obj, param) => {
				NumberFormatInfo n = (NumberFormatInfo)CultureInfo.CurrentCulture.NumberFormat.Clone();
				n.NaNSymbol = "---";
				// Convert.ToInt32 turns a null parameter into 0, which gives whole numbers.
				n.NumberDecimalDigits = Convert.ToInt32(param,CultureInfo.CurrentCulture);
				string format = string.Format(CultureInfo.InvariantCulture,"N{0}",n.NumberDecimalDigits);
				if(obj != null) {
					if((double)obj < 0) {
						return "-";
					}
					return ((double)obj).ToString(format,n);
				}
				return "-";
			}
			);
		/// <summary>
		/// The value must be a boxed int. Only positive values turn the element off; zero,
		/// negatives and null stay Visible.
		/// </summary>
		public static readonly TLValueConverter ZeroVisible = new TLValueConverter((obj,param) => {
			return obj == null ? Visibility.Visible :
			(int)obj > 0 ? negativeVis(param) :
			Visibility.Visible;
		});

		/// <summary>
		/// Only exactly 0 or null turns the element off; negative ints stay Visible.
		/// </summary>
		public static TLValueConverter ZeroInvisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) :
			(int)obj == 0 ? negativeVis(param) :
			Visibility.Visible;
		});

		/// <summary>
		/// Only int, double and float are compared. Null and any other type, such as long or
		/// decimal, give false.
		/// </summary>
		public static TLValueConverter IsGreaterThanZero = new TLValueConverter((obj, param) =>
			obj != null ? (obj is int ? (int)obj > 0 :
			obj is double ? (double)obj > 0.0 :
			obj is float ? (float)obj > 0f : false) : false);

		/// <summary>
		/// Count is looked up by reflection on the runtime type, so any type with a public Count
		/// property works. Its value is cast to int. Types without such a property give false, that
		/// is, they are treated as non-empty.
		/// </summary>
		public static TLValueConverter EmptyTrue = new TLValueConverter((o,p) => {
			if(o == null) {
				return true;
			}
			if(o is string s) {
				return s.Length == 0;
			}
			PropertyInfo pi = o.GetType().GetProperty("Count");
			if(pi != null) {
				return (int)pi.GetValue(o,null) == 0;
			}
			return false;
		});

		public static TLValueConverter EmptyFalse = new TLValueConverter((o,p) => {
			// Null counts as empty and gives false, the opposite of EmptyTrue.
			if(o == null) {
				return false;
			}
			if(o is string s) {
				return s.Length > 0;
			}
			PropertyInfo pi = o.GetType().GetProperty("Count");
			if(pi != null) {
				return (int)pi.GetValue(o,null) > 0;
			}
			return false;
		});

		/// <summary>
		/// Null and any non-string value show the element; only a non-empty string collapses it.
		/// </summary>
		public static TLValueConverter EmptyStringVisible = new TLValueConverter((obj,param) => {
			if(obj == null) {
				return Visibility.Visible;
			}
			if(!(obj is string)) {
				return Visibility.Visible;
			}
			return ((string)obj).Length > 0 ? Visibility.Collapsed : Visibility.Visible;
		});

		/// <summary>
		/// Null and any non-string value collapse the element; only a non-empty string shows it.
		/// </summary>
		public static TLValueConverter EmptyStringInvisible = new TLValueConverter((obj,param) => {
			if(obj == null) {
				return Visibility.Collapsed;
			}
			if(!(obj is string)) {
				return Visibility.Collapsed;
			}
			return ((string)obj).Length > 0 ? Visibility.Visible : Visibility.Collapsed;
		});

		/// <summary>
		/// Emptiness is found by walking the whole enumeration, so the cost grows with the size of
		/// the collection. Strings are IEnumerable too, so "" shows and "a" collapses. Values that
		/// are not enumerable show.
		/// </summary>
		public static TLValueConverter EmptyCollectionVisible = new TLValueConverter((obj,param) => {
			if(obj == null) {
				return Visibility.Visible;
			}
			if(obj is IEnumerable e) {
				int count = 0;
				IEnumerator ie = e.GetEnumerator();
				while(ie.MoveNext()) {
					count++;
				}
				return count == 0 ? Visibility.Visible : Visibility.Collapsed;
			}
			if(obj is Array a) {
				return a.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
			}
			return Visibility.Visible;
		});

		/// <summary>
		/// Mirrors EmptyCollectionVisible, but non-enumerable values collapse.
		/// </summary>
		public static TLValueConverter EmptyCollectionInvisible = new TLValueConverter((obj,param) => {
			if(obj == null) {
				return Visibility.Collapsed;
			}
			if(obj is IEnumerable e) {
				int count = 0;
				IEnumerator ie = e.GetEnumerator();
				while(ie.MoveNext()) {
					count++;
				}
				return count == 0 ? Visibility.Collapsed : Visibility.Visible;
			}
			if(obj is Array a) {
				return a.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
			}
			return Visibility.Collapsed;
		});

		/// <summary>
		/// The value must be a boxed int. Values above 1 turn the element off, while 0, 1 and
		/// negatives stay Visible. Null turns it off.
		/// </summary>
		public static TLValueConverter GreaterThanOneInvisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : (int)obj > 1 ? negativeVis(param) : Visibility.Visible;
		});

		/// <summary>
		/// Only int values above 1 show; 1, 0, negatives and null turn the element off.
		/// </summary>
		public static TLValueConverter GreaterThanOneVisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : (int)obj > 1 ? Visibility.Visible : negativeVis(param);
		});

		public static TLValueConverter NullVisible = new TLValueConverter((obj,param) => {
			return obj == null ? Visibility.Visible : negativeVis(param);
		});

		public static TLValueConverter NullInvisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : Visibility.Visible;
		});

		/// <summary>
		/// Returns true for any non-null value.
		/// </summary>
		public static TLValueConverter NullFalse = new TLValueConverter((obj,param) => {
			return (obj == null ? 0 : 1) != 0;
		});

		public static TLValueConverter NullTrue = new TLValueConverter((obj,param) => {
			return (obj == null ? 1 : 0) != 0;
		});

		/// <summary>
		/// The value must be a boxed bool or the cast throws. Null turns the element off, as false
		/// does.
		/// </summary>
		public static TLValueConverter TrueVisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : (bool)obj ? Visibility.Visible : negativeVis(param);
		});

		public static TLValueConverter TrueInvisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : (bool)obj ? negativeVis(param) : Visibility.Visible;
		});

		public static TLValueConverter FalseVisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : (bool)obj ? negativeVis(param) : Visibility.Visible;
		});

		public static TLValueConverter FalseInvisible = new TLValueConverter((obj,param) => {
			return obj == null ? negativeVis(param) : (bool)obj ? Visibility.Visible : negativeVis(param);
		});

		/// <summary>
		/// Always uses Hidden and ignores the parameter, so the element keeps its layout space.
		/// Null counts as true here and stays Visible.
		/// </summary>
		public static TLValueConverter FalseHidden = new TLValueConverter((obj,param) => {
			return obj == null ? Visibility.Visible : (bool)obj ? Visibility.Visible : Visibility.Hidden;
		});

		/// <summary>
		/// Null hides the element, the same as true.
		/// </summary>
		public static TLValueConverter TrueHidden = new TLValueConverter((obj,param) => {
			return obj == null ? Visibility.Hidden : (bool)obj ? Visibility.Hidden : Visibility.Visible;
		});

		/// <summary>
		/// An int is negated and returned as a double, so 3 becomes -3.0. Every other type, null
		/// included, gives 0.0.
		/// </summary>
		public static TLValueConverter Negative = new TLValueConverter((obj,param) => {
			if(obj is double) {
				return -(double)obj;
			} else if(obj is int) {
				return (double)-((int)obj);
			} else {
				return 0.0;
			}
		});

		/// <summary>
		/// Uses obj.Equals, so types must match. A boxed int 1 is not equal to a string parameter
		/// "1" written in XAML.
		/// </summary>
		public static TLValueConverter EqualsParam = new TLValueConverter((obj,param) => {
			return obj != null && param != null ? (obj.Equals(param) ? true : false) : false;
		});

		public static TLValueConverter EqualsParamVisible = new TLValueConverter((obj,param) => {
			return obj == null || param == null ? Visibility.Collapsed : obj.Equals(param) ? Visibility.Visible : Visibility.Collapsed;
		});

		/// <summary>
		/// Keeps the input type: int 5 gives int 4, and double 5.0 gives 4.0. Other types throw.
		/// </summary>
		public static TLValueConverter MinusOne = new TLValueConverter((obj,param) => {
			if(obj is int) {
				return (int)obj - 1;
			} else if(obj is double) {
				return (double)obj - 1;
			} else
				throw new NotSupportedException("only int and double coded for...add more as needed");
		});

		/// <summary>
		/// The int branch uses integer division, which truncates toward zero, so 5 gives -2, while
		/// 5.0 gives -2.5.
		/// </summary>
		public static TLValueConverter NegativeHalved = new TLValueConverter((obj,param) => {
			if(obj is int) {
				return (int)obj / -2;
			} else if(obj is double) {
				return (double)obj / -2;
			} else
				throw new NotSupportedException("only int and double coded for...add more as needed");
		});
		/// <summary>
		/// The product starts at 1.0 and skips null and non-numeric entries. For example, [2, "x",
		/// 3.5] gives 7.0, and an empty array gives 1.0.
		/// </summary>
		public static TLMultiValueConverter MultiplyAll = new TLMultiValueConverter(
			(objs,param) => {
				double axb = 1.0;
				foreach(object o in objs) {
					if(o is double d) {
						axb *= d;
					} else if(o is float f) {
						axb *= f;
					} else if(o is int i) {
						axb *= i;
					} else if(o is short s) {
						axb *= s;
					} else if(o is byte bb) {
						axb *= bb;
					} else if(o is long l) {
						axb *= l;
					}
				}
				return axb;
			});

		/// <summary>
		/// The parameter defaults to 1 and the value to 0 when missing or unparseable. Parameter
		/// "2" with value 3 gives 6.0.
		/// </summary>
		public static TLValueConverter Multiply = new TLValueConverter((obj, param) => {
			double v2 = valueAsDouble(param, 1);
			double v1 = valueAsDouble(obj);
			return v2 * v1;
		});
		public static TLValueConverter Add = new TLValueConverter(
			(obj,param) => {
				// A missing parameter counts as 1.0, so value 4 with no parameter gives 5.0, not
				// 4.0.
				double v2 = valueAsDouble(param,1.0);
				double v1 = valueAsDouble(obj);
				return v2 + v1;
			});

		/// <summary>
		/// Both sides default to 0. The comparison is strict, so equal values collapse.
		/// </summary>
		public static TLValueConverter GreaterThanParameterVisible = new TLValueConverter(
			(obj,param) => {
				double v1 = valueAsDouble(obj);
				double v2 = valueAsDouble(param);
				return v1 > v2 ? Visibility.Visible : Visibility.Collapsed;
			});

		/// <summary>
		/// The parameter is an opacity from 0 to 1, scaled to a byte alpha: 0.5 gives (byte)127.5,
		/// which is 127. The source colour's own alpha is replaced. Values that are not a colour or
		/// brush give a Teal brush.
		/// </summary>
		public static TLValueConverter ColorToSolidColorBrush = new TLValueConverter(
			(obj, param) => {
				double dalpha = 1.0;
				if(param is double d) {
					dalpha = d;
				}else if(param is string s) {
					if(!double.TryParse(param as string,out dalpha)) {
						dalpha = 1.0;
					}
				}
				byte a = (byte)(dalpha * 255);
				if(obj is Media.Color color) {
					return new Media.SolidColorBrush(Media.Color.FromArgb(a,color.R,color.G,color.B));
				} else if(obj is System.Drawing.Color color2) {
					return new Media.SolidColorBrush(Media.Color.FromArgb(a,color2.R,color2.G,color2.B));
				} else if(obj is Media.SolidColorBrush b) {
					Media.Color col = b.Color;
					return new Media.SolidColorBrush(Media.Color.FromArgb(a,col.R,col.G,col.B));
				}
				return new Media.SolidColorBrush(Media.Colors.Teal);
			});

		/// <summary>
		/// A missing parameter, and a non-double, non-string parameter, give alpha 0, that is,
		/// fully transparent. Unsupported values, System.Drawing.Color included, are returned
		/// unchanged.
		/// </summary>
		public static TLValueConverter ReplaceAlpha = new TLValueConverter(
			(obj, param) => {
				byte a = 0;
				if(param != null) {
					double dalpha = 0;
					if(param is double) {
						dalpha = (double)param;
					} else if(param is string) {
						double.TryParse((string)param, out dalpha);
					} else {
						dalpha = 0.0;
					}
					a = (byte)(255.0 * dalpha);
				}
				if(obj is Media.Color color) {
					return new Media.SolidColorBrush(Media.Color.FromArgb(a, color.R, color.G, color.B));
				} else if(obj is Media.SolidColorBrush b) {
					Media.Color col = b.Color;
					return new Media.SolidColorBrush(Media.Color.FromArgb(a, col.R, col.G, col.B));
				}
				return obj;
			});

		/// <summary>
		/// Ignores the bound value and returns the parameter as a double. It returns -1.0 when the
		/// parameter can't be read.
		/// </summary>
		public static TLValueConverter ConstantDouble = new TLValueConverter((_,p) => {
			if(p is double d) {
				return d;
			} else if(p is string s) {
				if(double.TryParse(s,out double res)) {
					return res;
				}else {
					return -1.0;
				}
			} else {
				return -1.0;
			}
		});

		/// <summary>
		/// Only boxed doubles are multiplied; anything else gives 0.0.
		/// </summary>
		public static TLValueConverter DoubleMultiply = new TLValueConverter(
			(obj, param) => {
				if(obj is double d) {
					double m = 1.0;
					if(param is double) {
						m = (double)param;
					} else if(param is string) {
						// A failed TryParse sets m to 0, so an unparseable parameter makes the
						// result 0.
						double.TryParse((string)param,out m);
					}
					return d * m;
				}
				return 0.0;
			});

		/// <summary>
		/// Null, DependencyProperty.UnsetValue and any other non-bool entry count as false. An
		/// empty array gives true.
		/// </summary>
		public static TLMultiValueConverter AllTrue = new TLMultiValueConverter((objs, param) => {
			foreach(object o in objs) {
				if(!(o is bool)||!((bool)o)) {
					return false;
				}
			}
			return true;
		});


		/// <summary>
		/// Every entry is compared with the first through Equals, so mixed types, such as int 1 and
		/// double 1.0, are unequal. Any null gives false.
		/// </summary>
		public static TLMultiValueConverter AllEqual = new TLMultiValueConverter(
			(objs,param) => {
				if(objs == null || objs.Count() == 0) {
					return false;
				}
				object first = objs.First();
				if(first == null) {
					return false;
				}
				foreach(object o in objs) {
					if(o == null || !o.Equals(first)) {
						return false;
					}
				}
				return true;
			});

		/// <summary>
		/// Inverse of AllEqual for non-empty input; empty or null input still gives false.
		/// </summary>
		public static TLMultiValueConverter AllEqualFalse = new TLMultiValueConverter(
			(objs,param) => {
				if(objs == null || objs.Count() == 0) {
					return false;
				}
				object first = objs.First();
				if(first == null) {
					return true;
				}
				foreach(object o in objs) {
					if(o == null || !o.Equals(first)) {
						return true;
					}
				}
				return false;
			});

		/// <summary>
		/// Visible only when there is at least one entry and every entry is non-null and equal to
		/// the first.
		/// </summary>
		public static TLMultiValueConverter AllEqualVisible = new TLMultiValueConverter(
			(objs,param) => {
				if(objs == null || objs.Count() == 0) {
					return false;
				}
				object first = objs.First();
				if(first == null) {
					return Visibility.Collapsed;
				}
				foreach(object o in objs) {
					if(o == null || !o.Equals(first)) {
						return Visibility.Collapsed;
					}
				}
				return Visibility.Visible;
			});

		/// <summary>
		/// The same negation runs in both directions, so this works in TwoWay bindings. Non-bool
		/// values give null.
		/// </summary>
		public static TLValueConverter Invert = new TLValueConverter(
			(obj,param) => {
				if(obj is bool b) {
					return !b;
				}
				return null;
			},
			(obj,param) => {
				if(obj is bool b) {
					return !b;
				}
				return null;
			});

		/// <summary>
		/// Strings are IEnumerable, so they take the enumeration branch and are measured by
		/// character count. Values of any other type show.
		/// </summary>
		public static TLValueConverter EmptyVisible = new TLValueConverter((obj,param) => {
			if(obj == null) {
				return Visibility.Visible;
			}
			if(obj is IEnumerable e) {
				int count = 0;
				IEnumerator ie = e.GetEnumerator();
				while(ie.MoveNext()) {
					count++;
				}
				return count == 0 ? Visibility.Visible : negativeVis(param);
			}
			if(obj is Array a) {
				return a.Length == 0 ? Visibility.Visible : negativeVis(param);

			}
			if(obj is string s) {
				return s.Length == 0 ? Visibility.Visible : negativeVis(param);
			}
			return Visibility.Visible;
		});

		/// <summary>
		/// Mirrors EmptyVisible, but null and unrecognised types turn the element off through
		/// negativeVis.
		/// </summary>
		public static TLValueConverter EmptyInvisible = new TLValueConverter((obj,param) => {
			if(obj == null) {
				return negativeVis(param);
			}
			if(obj is IEnumerable e) {
				int count = 0;
				IEnumerator ie = e.GetEnumerator();
				while(ie.MoveNext()) {
					count++;
				}
				return count == 0 ? negativeVis(param) : Visibility.Visible;
			}
			if(obj is Array a) {
				return a.Length == 0 ? negativeVis(param) : Visibility.Visible;

			}
			if(obj is string s) {
				return s.Length == 0 ? negativeVis(param) : Visibility.Visible;
			}
			return negativeVis(param);
		});

		/// <summary>
		/// Only asks for the first element, so unlike the counting converters it does not walk the
		/// whole collection. Null and non-enumerables give false.
		/// </summary>
		public static TLValueConverter CollectionHasContents = new TLValueConverter((obj,param) => {
			if(obj is IEnumerable e) {
				return e.GetEnumerator().MoveNext();
			}
			return false;
		});



		/// <summary>
		/// Null and non-string values give null. Strings are passed to the System.IO.Path helper.
		/// </summary>
		public static TLValueConverter ExtractFilename = new TLValueConverter((obj,param) => {
			if(!(obj is string)) {
				return null;
			}
			return Path.GetFileNameWithoutExtension((string)obj);
		});
		public static TLValueConverter ExtractFilenameWithExtension = new TLValueConverter((obj,param) => {
			if(!(obj is string)) {
				return null;
			}
			return Path.GetFileName((string)obj);
		});

		public static TLValueConverter ExtractDirectoryname = new TLValueConverter((obj,param) => {
			if(!(obj is string)) {
				return null;
			}
			return Path.GetDirectoryName((string)obj);
		});

		public static TLValueConverter ExtractFilenameExtension = new TLValueConverter((obj,param) => {
			if(!(obj is string)) {
				return null;
			}
			return Path.GetExtension((string)obj);
		});

		/// <summary>
		/// Only boxed ints are converted; any other value yields null.
		/// </summary>
		public static TLValueConverter ZeroFalse = new TLValueConverter((obj,param) => {
			if(obj is int) {
				return (int)obj != 0;
			}
			return null;
		});

		/// <summary>
		/// Values that are neither double nor int, including null, show.
		/// </summary>
		public static TLValueConverter NaNVisible = new TLValueConverter((obj,param) => {
			if(obj is double) {
				return double.IsNaN((double)obj) ? Visibility.Visible: Visibility.Collapsed;
			} else if(obj is int) {
				return float.IsNaN((float)(int)obj) ? Visibility.Visible : Visibility.Collapsed;
			}
			return Visibility.Visible;
		});

		public static TLValueConverter NaNInvisible = new TLValueConverter((obj,param) => {
			if(obj is double) {
				return double.IsNaN((double)obj) ? Visibility.Collapsed : Visibility.Visible;
			} else if(obj is int) {
				return float.IsNaN((float)(int)obj) ? Visibility.Collapsed : Visibility.Visible;
			}
			return Visibility.Visible;
		});
	}

	/// <summary>
	/// The brushes are plain properties meant to be set in XAML. Null, any non-bool value and false
	/// all pick falseBrush.
	/// </summary>
	public class TLBrushChooser : System.Windows.Data.IValueConverter {
		public Media.Brush trueBrush { get; set; }
		public Media.Brush falseBrush { get; set; }
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			if(!(value is bool) || !((bool)value)) {
				return falseBrush;
			}
			return trueBrush;
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}

	/// <summary>
	/// The delegates receive only the value and the parameter. The binding's targetType and culture
	/// are dropped, which is why the lambdas above use CurrentCulture.
	/// </summary>
	public class TLValueConverter : System.Windows.Data.IValueConverter {
		Func<object, object, object> _code;
		Func<object, object, object> _back;
		public TLValueConverter(Func<object, object, object> code,Func<object,object,object> back = null) {
			_code = code;
			_back = back;
		}

		/// <summary>
		/// Swaps the conversion code of a converter declared in resources. The entry under key must
		/// be a TLValueConverter or the cast throws. The back delegate is kept.
		/// </summary>
		public static void Set(ResourceDictionary resouces, string key, Func<object, object, object> f) {
			TLValueConverter v = (TLValueConverter)resouces[key];
			v._code = f;
		}

		/// <summary>
		/// Leaves both delegates null, so a converter created this way needs Set before a binding
		/// calls Convert.
		/// </summary>
		public TLValueConverter() {

		}
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			return _code(value,parameter);
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			if(_back == null) {
				throw new NotImplementedException();
			}
			return _back(value,parameter);
		}
	}

	public class TLMultiValueConverter : System.Windows.Data.IMultiValueConverter {
		Func<object[], object, object> _code;
		public TLMultiValueConverter(Func<object[], object, object> c) {
			_code = c;

		}

		public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture) {
			return _code(values,parameter);
		}

		/// <summary>
		/// Back conversion is not supported; it returns null for every call.
		/// </summary>
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture) {
			return null;
		}
	}

	/// <summary>
	/// Lets code supply template choice as a delegate instead of a subclass per selector.
	/// </summary>
	public sealed class ManualDataTemplateSelector : Controls.DataTemplateSelector {
		private Func<object, DependencyObject, DataTemplate> _implementation;

		public ManualDataTemplateSelector(Func<object, DependencyObject, DataTemplate> implementation) {
			this._implementation = implementation;
		}
		public override DataTemplate SelectTemplate(object item, DependencyObject container) {
			return this._implementation(item, container);
		}
	}
}
