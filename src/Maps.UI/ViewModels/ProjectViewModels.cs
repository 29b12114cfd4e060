/*
 * Drives the dialogs for opening, creating and importing projects, plus the shared project helpers
 * they use. ProjectHelperViewModel reaches the project manager through the service locator and
 * posts work to the UI dispatcher. Its Try wrapper logs a failed action and shows it in an error
 * box, and callers use the boolean it returns to decide whether to close their dialog. Switching
 * from the Open dialog to New or Import closes the current dialog first, then posts the request
 * for the next one. Cancelling New or Import brings back the Open dialog while no project is
 * loaded. An import whose folder name already exists under the projects root asks a subscriber of
 * the duplicate prompt how to proceed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Xml.Serialization;
using Microsoft.Win32;
using Rendario.Applications.Perseus.Common.Project;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Services.DialogService;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels;

namespace Maps.UI.ViewModels
{
    public static class ProjectHelperViewModel
    {
        /// <summary>
        /// Looked up on every access, so it is null whenever the service is not registered, and
        /// Project then follows as null.
        /// </summary>
        internal static IProjectManager Manager => MapsServices.GetService<IProjectManager>();
        internal static PerseusProject Project => Manager?.CurrentProject;

        /// <summary>
        /// BeginInvoke queues the action behind the work the dispatcher is already doing instead of
        /// running it now. With no current Application, nothing is queued.
        /// </summary>
        internal static void Post(Action action) => Application.Current?.Dispatcher.BeginInvoke(action);

        internal static void OpenInShell(string path)
        {
            // The folder is created before the shell opens it, so a path that does not exist yet
            // still opens.
            Directory.CreateDirectory(path);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }

        internal static void ShowError(string title, string message) =>
            MapsServices.GetService<IDialogService>()?.ShowMessage(title, message, ButtonPreset.OkOnly, DialogIcon.Error);

        /// <summary>
        /// Does nothing while a project is loaded. Otherwise the Open dialog is requested through
        /// the dispatcher queue, after the caller's own dialog handling has finished.
        /// </summary>
        internal static void OfferOpenWhenNone(object sender)
        {
            if (Project == null)
            {
                Post(() => ViewModelBase.RaiseShowOpenProject(sender, new OpenProjectViewModel()));
            }
        }

        /// <summary>A project inside the projects root is opened; a project folder (or file) anywhere else is imported.</summary>
        public static void LoadOrImport(string projectFolderPath)
        {
            // A project file path is reduced to its containing folder, so either a file or a
            // folder can be passed in.
            var folder = Path.GetFullPath(File.Exists(projectFolderPath) ? Path.GetDirectoryName(projectFolderPath) : projectFolderPath);
            // A separator is added to the trimmed root so that sibling names do not match. With
            // root C:\Projects, the folder C:\Projects\A opens in place, while C:\ProjectsOld\A
            // and C:\Projects itself go to Import.
            if (folder.StartsWith(Path.GetFullPath(Manager.ProjectsRoot).TrimEnd('\\', '/') + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                Try("Open Project", () => Manager.OpenProject(folder));
            }
            else
            {
                // A null sender is passed to the duplicate prompt.
                Import(null, folder);
            }
        }

        /// <summary>Imports a project folder; when the projects root already holds one of that name the user chooses what to do.</summary>
        internal static bool Import(object sender, string source)
        {
            // Trailing separators are trimmed so GetFileName yields the folder name. For
            // D:\x\Alpha\ it returns Alpha; untrimmed it would return an empty name.
            source = Path.GetFullPath(source).TrimEnd('\\', '/');
            var target = Path.GetFullPath(Path.Combine(Manager.ProjectsRoot, Path.GetFileName(source)));
            // If no project folder of that name exists under the root, the import goes ahead
            // without asking.
            if (!ProjectLocations.IsProjectFolder(target))
            {
                return Try("Import Project", () => Manager.ImportProject(source));
            }

            // The flag is true when the source is the very folder inside the root. Ignore, which
            // is also the value left when no handler answers, falls to the default case and
            // imports nothing.
            switch (ViewModelBase.RaiseDuplicateProject(sender, string.Equals(target, source, StringComparison.OrdinalIgnoreCase)))
            {
                case DuplicateProjectSolution.OpenExisting:
                    return Try("Open Project", () => Manager.OpenProject(target));
                case DuplicateProjectSolution.KeepBoth:
                    return Try("Import Project", () => Manager.ImportProject(source));
                default:
                    return false;
            }
        }

        /// <summary>
        /// Any exception is caught and logged, then its message is shown under the given title.
        /// True means the action completed.
        /// </summary>
        internal static bool Try(string title, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(title + " failed.", ex);
                ShowError(title, ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A missing file, or any read or deserialize error (which is logged), yields a fresh new
        /// T(), so callers always receive an object.
        /// </summary>
        internal static T LoadXml<T>(string file) where T : new()
        {
            try
            {
                if (File.Exists(file))
                {
                    using (var stream = File.OpenRead(file))
                    {
                        return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(file + " could not be read.", ex);
            }

            return new T();
        }

        internal static void SaveXml<T>(string file, T value)
        {
            // The target folder is created first. File.Create overwrites an existing file, and
            // errors here reach the caller.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            using (var stream = File.Create(file))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
        }

        internal static string BrowseProjectFolder()
        {
            var dialog = new OpenFileDialog { Filter = "Project|*" + ProjectLocations.ProjectFileExtension };
            // Returns the folder of the chosen project file, or null when the dialog is cancelled.
            return dialog.ShowDialog() == true ? Path.GetDirectoryName(dialog.FileName) : null;
        }
    }

    public class OpenProjectViewModel : DialogViewModelBase
    {
        public OpenProjectViewModel()
        {
            var root = ProjectHelperViewModel.Manager.ProjectsRoot;
            // Only subfolders that pass the project-folder check are listed, newest write time
            // first. A missing root gives an empty list.
            Projects = Directory.Exists(root)
                ? Directory.GetDirectories(root).Where(ProjectLocations.IsProjectFolder).OrderByDescending(Directory.GetLastWriteTime).ToList()
                : new List<string>();
            // Preselects the most recent project, or null when the list is empty, which disables
            // Open.
            SelectedProject = Projects.FirstOrDefault();
            OpenCommand = new UiRelayCommand(() => Open(SelectedProject), () => SelectedProject != null);
            BrowseCommand = new UiRelayCommand(() => Open(ProjectHelperViewModel.BrowseProjectFolder()));
            NewCommand = new UiRelayCommand(() => Switch(() => RaiseShowNewProject(this, NewProjectViewModel.CreateNewProjectViewModel())));
            ImportCommand = new UiRelayCommand(() => Switch(() => RaiseShowImportProject(this, ImportProjectViewModel.CreateImportProjectViewModel())));
            // Cancel is enabled only while a project is loaded.
            CancelCommand = new UiRelayCommand(() => Close(Result.Cancel), () => ProjectHelperViewModel.Project != null);
        }

        public string WindowCaption => "Open Project";
        public IList<string> Projects { get; }
        public string SelectedProject { get; set; }
        public ICommand OpenCommand { get; }
        public ICommand BrowseCommand { get; }
        public ICommand NewCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand CancelCommand { get; }

        private void Open(string folder)
        {
            // The dialog closes only when opening succeeded. A null folder from a cancelled browse
            // does nothing.
            if (folder != null && ProjectHelperViewModel.Try("Open Project", () => ProjectHelperViewModel.Manager.OpenProject(folder)))
            {
                Close(Result.Ok);
            }
        }

        private void Switch(Action showOther)
        {
            // The dialog closes before the other dialog is requested. The request goes through the
            // dispatcher so it is raised after this command returns.
            Close(Result.Cancel);
            ProjectHelperViewModel.Post(showOther);
        }
    }

    public class NewProjectViewModel : DialogViewModelBase
    {
        private NewProjectViewModel()
        {
            CreateCommand = new UiRelayCommand(() =>
            {
                // The name is trimmed before it is passed on. A failure leaves the dialog open
                // with the error shown.
                if (ProjectHelperViewModel.Try("New Project", () => ProjectHelperViewModel.Manager.CreateProject(ParentFolder, ProjectName.Trim())))
                {
                    Close(Result.Ok);
                }
            }, () => !string.IsNullOrWhiteSpace(ProjectName) && !string.IsNullOrWhiteSpace(ParentFolder));
            CancelCommand = new UiRelayCommand(() =>
            {
                CancelNewProject();
                Close(Result.Cancel);
            });
        }

        public static NewProjectViewModel CreateNewProjectViewModel() => new NewProjectViewModel();

        public string ProjectName { get; set; }
        /// <summary>
        /// Defaults to the projects root as it is when the dialog is built.
        /// </summary>
        public string ParentFolder { get; set; } = ProjectHelperViewModel.Manager.ProjectsRoot;
        public ICommand CreateCommand { get; }
        public ICommand CancelCommand { get; }

        public void CancelNewProject() => ProjectHelperViewModel.OfferOpenWhenNone(this);
    }

    public class ImportProjectViewModel : DialogViewModelBase
    {
        private string sourceFolder;

        private ImportProjectViewModel()
        {
            // A cancelled browse returns null, which keeps the previous SourceFolder.
            BrowseCommand = new UiRelayCommand(() => SourceFolder = ProjectHelperViewModel.BrowseProjectFolder() ?? SourceFolder);
            ImportCommand = new UiRelayCommand(() =>
            {
                if (ProjectHelperViewModel.Import(this, SourceFolder))
                {
                    Close(Result.Ok);
                }
            }, () => SourceFolder != null && ProjectLocations.IsProjectFolder(SourceFolder));
            CancelCommand = new UiRelayCommand(() =>
            {
                // Closes first, then requests the Open dialog if no project is loaded.
                Close(Result.Cancel);
                ProjectHelperViewModel.OfferOpenWhenNone(this);
            });
        }

        public static ImportProjectViewModel CreateImportProjectViewModel() => new ImportProjectViewModel();

        public string SourceFolder { get => sourceFolder; set => Set(ref sourceFolder, value); }
        public ICommand BrowseCommand { get; }
        public ICommand ImportCommand { get; }
        public ICommand CancelCommand { get; }
    }

    public class ProjectPropertiesViewModel : DialogViewModelBase
    {
        public ProjectPropertiesViewModel() => CloseCommand = new UiRelayCommand(() => Close(Result.Ok));

        /// <summary>
        /// Read on each access, so these values reflect whichever project is current when bound.
        /// </summary>
        private static PerseusProject Project => ProjectHelperViewModel.Project;
        public string Name => Project?.Name;
        public string FolderPath => Project?.FolderPath;
        public DateTime? Created => Project?.Created;
        /// <summary>
        /// Shows 0 when no project is loaded.
        /// </summary>
        public int TileLayerCount => Project?.TileLayers.Count ?? 0;
        public int ImageLayerCount => Project?.ImageLayers.Count ?? 0;
        public ICommand CloseCommand { get; }
    }

    public class DuplicateProjectViewModel
    {
        public DuplicateProjectViewModel(bool fromSameLocation)
        {
            // The wording depends on whether the import source is already the folder inside the
            // projects root.
            Message = (fromSameLocation ? "This project is" : "A project of this name is") + " already in the projects folder.";
        }

        public string Message { get; }
        public IList<DuplicateProjectSolution> Solutions { get; } = new[] { DuplicateProjectSolution.OpenExisting, DuplicateProjectSolution.KeepBoth };
        /// <summary>
        /// OpenExisting is preselected as one of the two offered choices. Ignore is not offered.
        /// </summary>
        public DuplicateProjectSolution Solution { get; set; } = DuplicateProjectSolution.OpenExisting;
    }
}
