/*
 * Code-behind of the modal dialog views. DialogView gives them a ViewDone event that asks the host
 * to close the dialog. Each button handler stores the user's answer, or runs a view-model action,
 * before signalling. Answers are written to the DataContext before Done so the host can read them
 * after the dialog closes, and DoneIf keeps the dialog open when an action reports failure.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Base of the dialog views. The host subscribes to ViewDone to close the dialog.
    /// </summary>
    public class DialogView : UserControl
    {
        public event EventHandler ViewDone;

        protected void Done() => ViewDone?.Invoke(this, EventArgs.Empty);

        /// <summary>
        /// Has the signature of a routed event handler, so XAML can attach it directly to a
        /// button's Click.
        /// </summary>
        protected void Done(object sender, RoutedEventArgs e) => Done();

        /// <summary>
        /// A false result leaves the dialog open, so the user can correct the input and try again.
        /// </summary>
        protected void DoneIf(bool ok)
        {
            if (ok)
            {
                Done();
            }
        }
    }

    public partial class AlignmentQuestionView
    {
        public AlignmentQuestionView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The clicked button's Tag must hold an AlignmentQuestionResult, or the cast throws. The
        /// answer is stored before Done so the host finds it.
        /// </summary>
        private void Answer_Click(object sender, RoutedEventArgs e)
        {
            ((AlignmentQuestionViewModel)DataContext).Result = (AlignmentQuestionResult)((Button)sender).Tag;
            Done();
        }
    }

    public partial class HolderSelectView
    {
        public HolderSelectView()
        {
            InitializeComponent();
        }
    }

    /// <summary>Imports the chosen project folder; its window is disabled (and cannot close) while the import runs.</summary>
    public partial class ImportProjectView
    {
        public ImportProjectView()
        {
            InitializeComponent();
        }

        private void Import_Click(object sender, RoutedEventArgs e)
        {
            var viewModel = (ProjectHistoryViewModel)DataContext;
            var window = Window.GetWindow(this);
            // Declared first and assigned afterwards so the handler can remove itself when it
            // runs. It re-enables the window and closes the dialog only if a project was opened.
            EventHandler finished = null;
            finished = (s, a) =>
            {
                viewModel.ImportFinished -= finished;
                window.IsEnabled = true;
                DoneIf(viewModel.HasProjectOpened);
            };
            // The handler is subscribed and the window disabled before the import starts, so even
            // an import that finishes at once re-enables the window.
            viewModel.ImportFinished += finished;
            window.IsEnabled = false;
            viewModel.ImportProject(false);
        }
    }

    public partial class LayerGroupsView
    {
        public LayerGroupsView()
        {
            InitializeComponent();
        }
    }

    public partial class NewProjectView
    {
        public NewProjectView()
        {
            InitializeComponent();
        }

        private void Create_Click(object sender, RoutedEventArgs e) => DoneIf(((ProjectHistoryViewModel)DataContext).CreateProject());
    }

    public partial class ProjectHistoryView
    {
        public ProjectHistoryView()
        {
            InitializeComponent();
        }

        private ProjectHistoryViewModel ViewModel => (ProjectHistoryViewModel)DataContext;

        private void Open_Click(object sender, RoutedEventArgs e) => DoneIf(ViewModel.OpenSelected());

        private void OpenFile_Click(object sender, RoutedEventArgs e) => DoneIf(ViewModel.OpenFile());

        private void New_Click(object sender, RoutedEventArgs e) => DoneThen(ViewModel.NewProjectCommand);

        private void Import_Click(object sender, RoutedEventArgs e) => DoneThen(ViewModel.ImportCommand);

        /// <summary>
        /// Done comes first, so this dialog signals its close before the command runs.
        /// </summary>
        private void DoneThen(ICommand command)
        {
            Done();
            command.Execute(null);
        }
    }

    public partial class ProjectPropertiesView
    {
        public ProjectPropertiesView()
        {
            InitializeComponent();
        }
    }

    public partial class TileLayerCreateView
    {
        public TileLayerCreateView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Accept's result decides whether the dialog closes.
        /// </summary>
        private void Accept_Click(object sender, RoutedEventArgs e) => DoneIf(((TileSetCreateViewModel)DataContext).Accept());
    }

    public partial class DuplicateProjectView
    {
        public DuplicateProjectView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Same Tag pattern as the alignment question: each answer button carries a
        /// DuplicateProjectSolution.
        /// </summary>
        private void Answer_Click(object sender, RoutedEventArgs e)
        {
            ((DuplicateProjectViewModel)DataContext).Solution = (DuplicateProjectSolution)((Button)sender).Tag;
            Done();
        }
    }

    public partial class StitchingOptionsView
    {
        public StitchingOptionsView()
        {
            InitializeComponent();
        }
    }

    public partial class MipOptionsView
    {
        public MipOptionsView()
        {
            InitializeComponent();
        }
    }

    public partial class ZPlaneSelectView
    {
        public ZPlaneSelectView()
        {
            InitializeComponent();
        }
    }

    public partial class SaveImageSelectionView
    {
        public SaveImageSelectionView()
        {
            InitializeComponent();
        }
    }
}
