/*
 * Lets the user edit a list of step wedges held in a Store whose reducer output becomes the
 * window's DataContext on every dispatch. Button handlers for selecting, adding, deleting,
 * applying and discarding dispatch actions, while the step count handlers mutate the active
 * wedge's Steps collection directly without dispatching. Callers read the edited list back through
 * Wedges.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CALTADEX.ImageCalibration.Gen;
using CALTADEX.StateKit;
using CALTADEX.ImageCalibration.Gen.StepWedgeDefinitionData;

namespace CALTADEX.ImageCalibration.Gen;

/// <summary>
/// Interaction logic for StepWedgeDefintions.xaml
/// </summary>
public partial class StepWedgeDefinitions : Window
{
    readonly Store<State, object> store;

    public StepWedgeDefinitions(CalibrationMap[] wedges)
    {
        // A null array becomes empty, and the initial selection is index 0 when any wedge exists,
        // otherwise -1.
        var initialState = new State(wedges ?? Array.Empty<CalibrationMap>(),
                                     wedges?.Length > 0 ? 0 : -1,
                                     null);

        store = new Store<State, object>(initialState,
                                         Reducer.Apply,
                                         newState => DataContext = newState);


        // Set before InitializeComponent so bindings created while loading the XAML already see
        // the initial state.
        this.DataContext = store.State;
        InitializeComponent();
    }

    public CalibrationMap[] Wedges => store.State.Wedges;

    void OnSelectWedge(object sender, RoutedEventArgs e)
    {
        // The button's Tag must hold a boxed int, or the cast throws.
        var i = (int)((Button)sender).Tag;
        store.Dispatch(new ActionSelectWedge(i));
    }

    void OnNewWedge(object sender, RoutedEventArgs e)
    {
        store.Dispatch(new ActionNewWedge());
    }

    void OnDeleteWedge(object sender, RoutedEventArgs e)
    {
        var i = (int)((Button)sender).Tag;
        store.Dispatch(new ActionDeleteWedge(i));
    }

    void OnIncrementNoSteps(object sender, RoutedEventArgs e)
    {
        // The new step takes the current count as both Index and StepValue, so with 3 steps it
        // adds Index 3, StepValue 3.
        store.State.ActiveWedge.Steps.Add(new IndexedStep() { Index = store.State.ActiveWedge.Steps.Count, StepValue = store.State.ActiveWedge.Steps.Count });
    }

    void OnDecrementNoSteps(object sender, RoutedEventArgs e)
    {
        // Removing from the end only when steps exist keeps an empty list from throwing.
        if (store.State.ActiveWedge.Steps.Count > 0)
        {
            store.State.ActiveWedge.Steps.RemoveAt(store.State.ActiveWedge.Steps.Count - 1);
        }
    }

    void OnApplyWedgeEdits(object sender, RoutedEventArgs e)
    {
        var st = store.State;
        // Sends the edited copy back with the index it replaces.
        store.Dispatch(new ActionApplyEdits(st.SelectedWedgeIndex, st.ActiveWedge.ConcreteWedge));
    }

    void OnDiscardWedgeEdits(object sender, RoutedEventArgs e)
    {
        store.Dispatch(new ActionSelectWedge(-1));
    }
}
