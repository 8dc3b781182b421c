using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;

namespace CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData
{
    /// <summary>
    /// Describes the action to use to apply edits to the selected wedge.
    /// </summary>
    record ActionApplyEdits(int Index, CalibrationMap Wedge);

    /// <summary>
    /// Single step of a wedge with property-change notification for WPF change management.
    /// Use EditableWedge.ConcreteWedge to obtain the editing result.
    /// </summary>
    class IndexedStep : INotifyPropertyChanged
    {
        private double stepValue;
        public int Index { get; set; }
        public double StepValue
        {
            get => stepValue;
            // Raises the notification even when the value is unchanged.
            set { stepValue = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StepValue))); }
        }
        /// <summary>
        /// Display label: Index 0 shows "1", Index 4 shows "5".
        /// </summary>
        public string OneBasedIndex => $"{Index + 1}";
        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Shadow of a CalibrationMap instance, using IndexedSteps and change notification for WPF change management.
    /// Use .ConcreteWedge to obtain the editing result.
    /// </summary>
    class EditableWedge : INotifyPropertyChanged
    {
        private string name;
        private string unitName;
        private string unitSymbol;
        private readonly ObservableCollection<IndexedStep> steps;

        public EditableWedge(CalibrationMap original)
        {
            name = original.Name;
            unitName = original.UnitName;
            unitSymbol = original.UnitSymbol;
            // Copies each value into its own IndexedStep, so edits never write back into
            // original.Steps; Index holds the step's zero-based position.
            steps = new ObservableCollection<IndexedStep>(original.Steps.Select((s, i) => new IndexedStep { Index = i, StepValue = s }));
        }

        /// <summary>
        /// Builds a new CalibrationMap on every read. Steps are taken in collection order, so
        /// added, removed or reordered steps show up here; Index is not consulted.
        /// </summary>
        public CalibrationMap ConcreteWedge => new(Name, Steps.Select(s => s.StepValue).ToArray(), UnitName, UnitSymbol);
        public event PropertyChangedEventHandler? PropertyChanged;

        public string Name { get => name; set { name = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name))); } }
        public string UnitName { get => unitName; set { unitName = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnitName))); } }
        public string UnitSymbol { get => unitSymbol; set { unitSymbol = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UnitSymbol))); } }
        public ObservableCollection<IndexedStep> Steps => steps;
    }
}
