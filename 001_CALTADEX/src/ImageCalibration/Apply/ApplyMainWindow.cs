/*
 * Loads a master calibration file, lets the user choose images, and writes the master's lookup
 * table and calibration JSON into each selected image file. User actions become ApplyAction
 * records dispatched to a Store reduced by ApplyReducer.Reducer. After every dispatch the listener
 * makes the new state the DataContext, so the bound rows are rebuilt from it.
 */
using System;
using System.IO;
using System.Windows;
using System.Diagnostics;
using Microsoft.Win32;
using CALTADEX.ImageKit;
using CALTADEX.ImageKit.Internal;
using CALTADEX.StateKit;
using System.Linq;
using System.Reflection;

namespace CALTADEX.ImageCalibration.Apply;

/// <summary>
/// Main Window
/// </summary>
public partial class ApplyMainWindow : Window
{
  /// <summary>
  /// Holds the current ApplyState; handlers read store.State and change it only through Dispatch.
  /// </summary>
  readonly Store<ApplyState, object> store;

  // Constructor

  public ApplyMainWindow(ApplyState initialState)
  {
    store = new(initialState, ApplyReducer.Reducer, UpdateWithState);
    // Sets the DataContext before InitializeComponent so the bindings created there see the
    // initial state, since the store's listener only runs on later dispatches.
    UpdateWithState(initialState);
    InitializeComponent();
  }

  void UpdateWithState(ApplyState newState)
  {
    DataContext = newState;
  }

  // Actions
  void OnBrowseMasterCalibration(object sender, RoutedEventArgs e)
  {
    var ofd = new OpenFileDialog
    {
      Title = "Locate Calibration File",
      Filter = "Calibration Files|*.tlcal",
      RestoreDirectory = true,
      Multiselect = false
    };
    if (ofd.ShowDialog() ?? false)
    {
      var mem = ImageIO.read(ofd.FileName);
      // The calibration is parsed from the JSON embedded in the file just read, and both the image
      // and the parsed calibration go into state.
      var cal = Calibration.FromJSON(mem.JSONElement);
      store.Dispatch(new ApplyAction.MasterCalibration(ofd.FileName, mem, cal));
    }
  }

  void OnSelectImage(object sender, RoutedEventArgs e)
  {
    // The rows are rebuilt after each dispatch, and a rebuilt row of a selected image raises
    // Checked from its binding. Dispatching that would rebuild the rows again, without end.
    if (((FrameworkElement)sender).DataContext is ImageInfo { Selected: true }) return;
    store.Dispatch(new ApplyAction.Select(IndexOf(((FrameworkElement)sender).Tag as ImageInfo), true));
  }

  void OnDeselectImage(object sender, RoutedEventArgs e)
  {
    store.Dispatch(new ApplyAction.Select(IndexOf(((FrameworkElement)sender).Tag as ImageInfo), false));
  }

  /// <summary>
  /// Matches by file name rather than by reference, because a row's Tag may hold an ImageInfo from
  /// an earlier state. Returns -1 when no name matches.
  /// </summary>
  int IndexOf(ImageInfo imageInfo)
  {
    for (int i = 0; i < store.State.Images.Length; i++)
    {
      if (store.State.Images[i].Name == imageInfo.Name)
        return i;
    }
    return -1;
  }

  void OnApplyCalibration(object sender, RoutedEventArgs e)
  {
    ApplyState state = store.State;
    Calibration mcal = state.MasterCalibration;
    CurveApplication fit = CurveApplication.Apply(mcal.CurveType, mcal.Map, mcal.Application, state.MasterCalibrationImage);
    // The table size follows the master image's depth: 256 entries for UInt8 and 65536 for any
    // other depth.
    int size = state.MasterCalibrationImage.Depth == ImageMemoryDepth.UInt8 ? 256 : 65536;
    var images = store.State.Images;
    // if a selected image is already calibrated, let the user cancel
    if (images.Any(x => x.Calibrated && x.Selected) && MessageBox.Show("Overwrite existing calibration?", "Confirm Overwrite", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
    {
      return;
    }

    // images is the snapshot taken before the loop. Each dispatch replaces store.State, but
    // SetError and SetCalibrated keep the array's length and order, so index i still names the
    // same image.
    for (int i = 0; i < images.Length; i++)
    {
      var image = images[i];
      if (!image.Selected)
        continue;
      if (image.ImageMemory.Depth != state.MasterCalibrationImage.Depth)
      {
        store.Dispatch(new ApplyAction.SetError(i, "Bit depth does not match"));
        continue;
      }
      try
      {
        // Builds a table of size entries, with entry x taken from fit.LUT[x].
        image.ImageMemory.Calibration = new CalibrationTable(size, x => fit.LUT[x]);
        image.ImageMemory.JSONElement = mcal.ToJSON();
        ImageIO.write(image.ImageMemory, image.File);
        // SetCalibrated also clears Selected, so a second run skips this image unless it is
        // selected again.
        store.Dispatch(new ApplyAction.SetCalibrated(i, mcal));
      }
      catch (Exception x)
      {
        // Any failure clears this image's Calibration and records the message, and the loop goes
        // on with the next image.
        store.Dispatch(new ApplyAction.SetError(i, x.Message));
      }
    }
  }

  void OnShowError(object sender, RoutedEventArgs e)
  {
    string msg = (((FrameworkElement)sender).Tag as ImageInfo).Error;
    MessageBox.Show(msg, "Calibration Error");
  }

  void OnViewMasterCalibration(object sender, RoutedEventArgs e)
  {
    // Looks next to the running assembly first, then in GenerateCal's build output four levels up
    // (build/ApplyCal/bin/Debug/net10.0-windows beside build/GenerateCal).
    string path = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)!, "GenerateCal.exe");
    if (!File.Exists(path)) {
      path = Path.Combine(Path.GetDirectoryName(path)!, @"..\..\..\..\GenerateCal\bin\Debug\net10.0-windows\GenerateCal.exe");
    }
    if (File.Exists(path)) {
      Process.Start(path, "\"" + store.State.MasterCalibrationFile + "\" --readonly");
    }
    else
    {
      MessageBox.Show("Missing Executable", "View Calibration", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }
}
