/*
 * Collects input files, a project name and notes, then creates a project through the client API,
 * either with the uploaded files or empty. File entries live in a store: each dispatched action
 * runs through the reducer, and the store's callback swaps the window's DataContext so bindings
 * show the new state. Each file enters with verification None, and a later Verify action records
 * the outcome, so the OK path must refuse to upload while any entry is still None. Both create
 * paths disable the window, check the name with the server, show a busy text, await the API and
 * then close with DialogResult true.
 */
using Microsoft.Win32;
using System.Collections.Immutable;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CALTADEX;
using CALTADEX.f;
using CALTADEX.GxP.Client;
using CALTADEX.GxP.Client.Comms;
using CALTADEX.GxP.Lib;
using CALTADEX.ImageLib;
using CALTADEX.ImageLib.Mimera;
using CALTADEX.ImageLib.TIFF;
using CALTADEX.StateKit;
using CALTADEX.UIKit;

namespace CALTADEX.GxP.Client
{
    public partial class NewProjectWindow : Window {
        private readonly Store<NewProjectWindowData.STATE,object> store;

        public NewProjectWindow(GxPUser addingUser, ClientAPI api)
        {
            // These are class-level ImageLib settings, assigned before any file is opened so every
            // later GeneralIO.open in the window parses with the OEM-specific behaviour.
            ImageLib.GeneralIO.SupportIMG = OEM.isMimera();
            ImageLib.TIFF.Mode.ParseGEL = OEM.isMimera();

            NewProjectWindowData.STATE state = new(null, []);

            store = new(
                state,
                NewProjectWindowData.REDUCER.Reducer,
                (s) => {
                    // Replacing DataContext on every new state is what makes the WPF bindings
                    // refresh, since the state object itself is swapped rather than changed in
                    // place.
                    DataContext = s;
                }
            );

            this.CFR = api;
            user = addingUser;

            DataContext = store.State;
            // Maps a verification value to the colour of its indicator: None (still pending)
            // yellow, NotVerified red, Verified green, and anything else, NotApplicable included,
            // fuchsia.
            var tv = new TLValueConverter(
                code: (i, j) => {
                    var ch = (MimeraHash.Verification)i;
                    switch (ch) {
                        case MimeraHash.Verification.None: return Brushes.Yellow;
                        case MimeraHash.Verification.NotVerified: return Brushes.Red;
                        case MimeraHash.Verification.Verified: return Brushes.Green;
                        default: return Brushes.Fuchsia;
                    }
                });

            // Both resources are added before InitializeComponent so markup that refers to these
            // keys finds them when it loads.
            Resources.Add("verificationVisualization", tv);
            Resources.Add("invisibleInIQTL", OEM.isMimera() ? Visibility.Collapsed : Visibility.Visible);

            InitializeComponent();
        }

        ClientAPI CFR { get; set; }
        GxPUser user { get; set; }

        /// <summary>
        /// With several files chosen, only the first fills a blank name box, because after that the
        /// box is no longer empty.
        /// </summary>
        void onChooseFile(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dlg = new OpenFileDialog
            {
                RestoreDirectory = true,
                Title = "Choose Files",
                Multiselect = true,
                Filter = AppInputFileTypes.filterString(),
            };

            if (dlg.ShowDialog() ?? false)
            {
                foreach(string f in dlg.FileNames)
                {
                    if (_name.Text.Trim().Length < 1)
                    {
                        _name.Text = Path.GetFileNameWithoutExtension(f);
                    }
                    addFile(f);
                }
            }
        }

        /// <summary>
        /// The entry is dispatched at once with verification None, and its verdict follows in a
        /// separate Verify dispatch keyed by filename. Callers do not await this method, so several
        /// files can be verifying at the same time.
        /// </summary>
        async void addFile(string f)
        {
            if (_name.Text.Length < 1)
            {
                _name.Text = Path.GetFileNameWithoutExtension(f);
            }

            var fi = new NewProjectWindowData.InputItem
            {
                filename = f,
                hashVerification = MimeraHash.Verification.None,
            };

            store.Dispatch(
                    new NewProjectWindowData.ACTION.AddFiles([fi])
            );

            // Only the Mimera OEM opens the file to read its verification. Other builds mark it
            // NotApplicable straight away, so their entries never stay pending.
            if (OEM.isMimera()) {
                try {
                    var img = await GeneralIO.open(fi.filename);
                    if (img != null) {
                        store.Dispatch(
                            new NewProjectWindowData.ACTION.Verify(fi.filename, img.cyverification)
                        );
                    } else {
                        store.Dispatch(
                            new NewProjectWindowData.ACTION.Verify(fi.filename, MimeraHash.Verification.NotApplicable)
                        );
                    }
                } catch (Exception ex) {
                    // "Unsupported version" failures count as NotApplicable; any other exception
                    // marks the entry NotVerified, so it shows as a failed check and no longer
                    // blocks the Create button.
                    if (ex.Message.StartsWith("Unsupported version")) {
                        store.Dispatch(
                            new NewProjectWindowData.ACTION.Verify(fi.filename, MimeraHash.Verification.NotApplicable)
                        );
                    } else {
                        store.Dispatch(
                            new NewProjectWindowData.ACTION.Verify(fi.filename, MimeraHash.Verification.NotVerified)
                        );
                    }
                }
            } else {
                store.Dispatch(
                    new NewProjectWindowData.ACTION.Verify(fi.filename, MimeraHash.Verification.NotApplicable)
                );
            }
        }

        void onRemoveFile(object sender, RoutedEventArgs e)
        {
            sender.withTag<NewProjectWindowData.InputItem>((s) =>
            {
                store.Dispatch(
                    new NewProjectWindowData.ACTION.RemoveFile(s)
                );
            });
        }

        /// <summary>
        /// Any files in the list are ignored. The user is warned first, and answering No re-enables
        /// the window and stops.
        /// </summary>
        async void onCreateEmpty(object sender, RoutedEventArgs e) {
            // Disabling the whole window blocks a second click while the awaits below are in
            // progress.
            IsEnabled = false;

            var notes = _notes.Text.Trim();
            var projectName = _name.Text.Trim();

            if (store.State.files.Count > 0)
            {
                if (MessageBox.Show("Warning: files will not be used when creating an empty project, continue?", "Empty Project", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.No)
                {
                    IsEnabled = true;
                    return;
                }
            }

            try
            {
                if (!await validProjectName(projectName))
                {
                    MessageBox.Show("Invalid project name", "New Project", MessageBoxButton.OK, MessageBoxImage.Error);
                    IsEnabled = true;
                    return;
                }

                store.Dispatch(
                    new NewProjectWindowData.ACTION.SetBusyText("Uploading...")
                );

                await CFR.addEmptyProject(user, projectName, notes);

                IsEnabled = true;
                // Setting DialogResult closes the dialog and reports success to the caller of
                // ShowDialog.
                this.DialogResult = true;
            }
            catch(Exception ex)
            {
                MessageBox.Show( $"Failed to Create Empty Project: {ex.Message}", "Create Empty Project", MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = true;
            }
        }
    /// <summary>
    /// The checks run in order: at least one file, no file still pending verification, then a
    /// non-empty name not already on the server. Each failure shows a message and re-enables the
    /// window.
    /// </summary>
    async void onOK( object sender, RoutedEventArgs e )
    {
                IsEnabled = false;

        try
        {
            var projectName = _name.Text.Trim();
            var notes       = _notes.Text.Trim();

            bool hasNoFiles = store.State.files.Count < 1;

            if (hasNoFiles)
            {
                MessageBox.Show("No files specified", "New Project", MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = true;
                return;
            }

            // None means the asynchronous verification in addFile has not reported yet.
            // NotVerified and NotApplicable entries do not block.
            bool hasPendingFiles = store.State.files.Any(f => f.hashVerification == MimeraHash.Verification.None);

            if (hasPendingFiles) {
                MessageBox.Show("File verification pending - please wait", "New Project", MessageBoxButton.OK, MessageBoxImage.Information);
                IsEnabled = true;
                return;
            }

            if (!await validProjectName(projectName))
            {
                MessageBox.Show("Invalid project name", "New Project", MessageBoxButton.OK, MessageBoxImage.Error);
                IsEnabled = true;
                return;
            }  

            {
                var files = store.State.files;

                // Content is keyed by the full local path, so the same path added twice makes Add
                // throw, and the catch below reports it as a failed creation.
                Dictionary<string, byte[]> content = [];

                foreach(var f in files) {
                    // The extension is compared in lower case, so ".DS" and ".Set" are rewritten
                    // too. Image references in .ds files are cut to bare file names before upload;
                    // for example "C:\data\run1\a.tif" becomes "a.tif".
                    if (Path.GetExtension(f.filename).ToLower()==".ds") {
                        var ds = new DSFile(File.ReadAllText(f.filename));
                        for (int n=0; n<ds.numImages; n++) {
                            ds[n] = System.IO.Path.GetFileName(ds[n]);
                        }
                        content.Add(f.filename, Encoding.UTF8.GetBytes(ds.ToString()));
                    } else if (Path.GetExtension(f.filename).ToLower()==".set") {
                        // Each line of a .set file is reduced to its file name, and the lines are
                        // joined again with the platform newline.
                        var lines = File.ReadAllLines(f.filename);
                        var fs = String.Join(Environment.NewLine, lines.Select((x)=>{ return Path.GetFileName(x); }));
                        content.Add(f.filename, Encoding.UTF8.GetBytes(fs));
                    } else {
                        content.Add(f.filename, File.ReadAllBytes(f.filename));
                    }
                }
                
                store.Dispatch(
                        new NewProjectWindowData.ACTION.SetBusyText("Uploading...")
                );

                // The API receives the paths plus a lookup that returns the prepared bytes for
                // each one.
                await CFR.addProject(user, projectName, notes, content.Keys, (f) => content[f]);
            }

            IsEnabled = true;
            this.DialogResult = true;
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to Create Project: {ex.Message}", "Create Project", MessageBoxButton.OK, MessageBoxImage.Error);
            IsEnabled = true;
        }
    }

        /// <summary>
        /// A blank or whitespace name fails without a server call. Otherwise the name is valid only
        /// if the server reports no project with that name.
        /// </summary>
        async Task<bool> validProjectName(string name) {
            bool isValid = name.Trim().Length > 0;
            if (isValid) {
                isValid = !(await CFR.projectExists(name));
            }
            return isValid;
        }

        void onFileDrop(object sender, DragEventArgs e) {
            // Dropped files go through the same addFile path as chosen files, so each one gets the
            // same verification.
            if (e.Data.GetData(DataFormats.FileDrop) is string[] files) {
                if (files.Length > 0) {                
                    foreach (var f in files) { 
                        addFile(f);
                    }
                }
            }
        }

        /// <summary>
        /// Only file-list drags show the copy cursor. Anything else is refused with None.
        /// </summary>
        void onFileDragOver(object sender, DragEventArgs e) {
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) {
                e.Effects = DragDropEffects.Copy;
            } else {
                e.Effects = DragDropEffects.None;
            }
        }
    }
}
