/*
 * Reads the product name from the running assembly's file version info.
 */
using System.Diagnostics;
using System.Reflection;

namespace CALTADEX.GxP._imp;

public static class assinfo {
  public static string?       product => FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).ProductName;

}
