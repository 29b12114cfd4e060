/*
 * Event-argument classes and enums that view models pass when they raise events asking the view to
 * prompt, show messages or dialogs, or carry out a request. Each class carries input properties
 * set by the raiser and, for prompts, output properties the handler fills in. The raiser reads
 * those outputs back after the event returns, as NewTileSet does with NewTileLayerPromptEventArgs.
 * The message enums reuse the dialog library's numeric values, so casting between them keeps the
 * choice.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Rendario.Applications.Perseus.Project;
using ButtonPreset = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.ButtonPreset;
using DialogIcon = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.DialogIcon;
using DialogResult = Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog.Result;

namespace Rendario.Applications.Perseus.ViewModels
{
    /// <summary>
    /// Outcome of a prompt, read back by the raiser once the handler returns.
    /// </summary>
    public enum PromptResult
    {
        Ok,
        Cancel
    }

    /// <summary>Values of the shared message box's presets (one message box serves both programs).</summary>
    public enum ShowMessageButtons
    {
        /// <summary>
        /// Each member takes the numeric value of the matching dialog preset, so a cast in either
        /// direction keeps the selection.
        /// </summary>
        OK = ButtonPreset.OkOnly,
        YesNoCancel = ButtonPreset.YesNoCancel,
        None = ButtonPreset.None
    }

    /// <summary>
    /// Icon choice with the dialog library's values; Info corresponds to DialogIcon.Information.
    /// </summary>
    public enum ShowMessageImage
    {
        None = DialogIcon.None,
        Info = DialogIcon.Information,
        Warning = DialogIcon.Warning,
        Error = DialogIcon.Error,
        Question = DialogIcon.Question
    }

    /// <summary>
    /// Mirrors the dialog library's result values so a handler can cast the dialog's answer
    /// straight into this enum.
    /// </summary>
    public enum ShowMessageResult
    {
        None = DialogResult.None,
        OK = DialogResult.OK,
        Cancel = DialogResult.Cancel,
        Yes = DialogResult.Yes,
        No = DialogResult.No
    }

    /// <summary>
    /// Choices a handler writes into DuplicateProjectEventArgs.Solution.
    /// </summary>
    public enum DuplicateProjectSolution
    {
        Cancel,
        OpenExisting,
        ImportCopy
    }

    /// <summary>
    /// Cancel, or a count of one, two or three points for an alignment.
    /// </summary>
    public enum AlignmentQuestionResult
    {
        Cancel,
        OnePoint,
        TwoPoints,
        ThreePoints
    }

    public abstract class PromptEventArgs : EventArgs
    {
        /// <summary>
        /// Defaults to Cancel, so a prompt that no handler answers reads as cancelled.
        /// </summary>
        public PromptResult Result { get; set; } = PromptResult.Cancel;
    }

    /// <summary>
    /// RootFolder, ShowNewFolderButton and Description set up the dialog; SelectedPath is filled in
    /// together with Result.
    /// </summary>
    public class DirectoryPromptEventArgs : PromptEventArgs
    {
        public Environment.SpecialFolder RootFolder { get; set; }
        public bool ShowNewFolderButton { get; set; } = true;
        public string Description { get; set; }
        public string SelectedPath { get; set; }
    }

    /// <summary>
    /// Inputs shared by the open and save file prompts, plus the single chosen file in
    /// SelectedFilename.
    /// </summary>
    public abstract class FilePromptEventArgs : PromptEventArgs
    {
        public string InitialDirectory { get; set; }
        public string Filter { get; set; }
        public string DefaultExt { get; set; }
        public string DefaultFilename { get; set; }
        public string Title { get; set; }
        public string SelectedFilename { get; set; }
    }

    public class OpenFilePromptEventArgs : FilePromptEventArgs
    {
        public bool Multiselect { get; set; }
        /// <summary>
        /// Holds the chosen files when Multiselect is set.
        /// </summary>
        public string[] SelectedFilenames { get; set; }
    }

    public class SaveFilePromptEventArgs : FilePromptEventArgs
    {
        /// <summary>
        /// True by default, so the save dialog appends DefaultExt unless a caller turns this off.
        /// </summary>
        public bool AddExtension { get; set; } = true;
        public int FilterIndex { get; set; }
    }

    public class ColorPromptEventArgs : PromptEventArgs
    {
        public System.Windows.Media.Color Color { get; set; }
    }

    /// <summary>
    /// Not derived from PromptEventArgs; it carries its own PromptResult property, which also
    /// defaults to Cancel.
    /// </summary>
    public class StringPromptEventArgs : EventArgs
    {
        public string Title { get; set; }
        public string Prompt { get; set; }
        public string InitialValue { get; set; }
        public string Value { get; set; }
        public PromptResult PromptResult { get; set; } = PromptResult.Cancel;
    }

    public class ShowMessageEventArgs : EventArgs
    {
        public string Message { get; set; }
        public string Caption { get; set; }
        public string CustomImageSource { get; set; }
        public ShowMessageButtons Buttons { get; set; }
        public ShowMessageImage Image { get; set; }
        public TimeSpan TimeSpan { get; set; }
        public bool ShowNotAgain { get; set; }
        public bool NotAgain { get; set; }
        public IList<MessageBoxViewButton> CustomButtons { get; set; }
        public ShowMessageResult Result { get; set; }
    }

    public class ShowCustomDialogEventArgs : EventArgs
    {
        public string Caption { get; set; }
        public Control View { get; set; }
        public bool Modeless { get; set; }
        public Point? Position { get; set; }
        public Size? Size { get; set; }
        public Window Window { get; set; }
    }

    public class ShowEventArgs : EventArgs
    {
        public object RequestingViewModel { get; set; }
    }

    public class RestartEventArgs : EventArgs
    {
        public IEnumerable<string> CommandLineArgs { get; set; }
    }

    public class ShowWorkingProgressEventArgs : EventArgs
    {
        public object ViewModel { get; set; }
        public bool IsModal { get; set; }
    }

    public class NewTileLayerPromptEventArgs : EventArgs
    {
        /// <summary>
        /// The initial name and manager are fixed at construction; the handler writes Ok,
        /// TileLayerName, TileLayerManager and TileSetTemplate.
        /// </summary>
        public NewTileLayerPromptEventArgs(string initialTileLayerName, object initialTileLayerManager)
        {
            InitialTileLayerName = initialTileLayerName;
            InitialTileLayerManager = initialTileLayerManager;
        }

        public string InitialTileLayerName { get; }
        public object InitialTileLayerManager { get; }
        /// <summary>
        /// False until a handler sets it, so NewTileSet creates nothing when the prompt goes
        /// unanswered.
        /// </summary>
        public bool Ok { get; set; }
        public string TileLayerName { get; set; }
        public object TileLayerManager { get; set; }
        public TileSetTemplate TileSetTemplate { get; set; }
    }

    public class FiducialPromptEventArgs : EventArgs
    {
        public bool RetryPrompt { get; set; }
        public string InfoText { get; set; }
        public object FiducialViewModel { get; set; }
    }

    public class SelectLayerGroupEventArgs : EventArgs
    {
        public string Title { get; set; }
        public LayerGroup SelectedLayerGroup { get; set; }
    }

    public class ScreenshotRequestEventArgs : EventArgs
    {
        public System.Drawing.Bitmap Bitmap { get; set; }
    }

    public class SaveSelectionRequestEventArgs : EventArgs
    {
        public ImageFormat FileFormat { get; set; }
        public Maps.UI.ViewModels.SelectionArea Area { get; set; }
        public System.Drawing.Size TargetSize { get; set; }
        public bool AddScaleBar { get; set; }
        public string Filename { get; set; }
    }

    public class DuplicateProjectEventArgs : EventArgs
    {
        public bool FromSameLocation { get; set; }
        public DuplicateProjectSolution Solution { get; set; }
    }

    public class GlobalAlignmentEventArgs : EventArgs
    {
        public IList<ILayer> Layers { get; set; }
        /// <summary>
        /// Starts as an empty list, so a handler can add point pairs without creating the list
        /// first.
        /// </summary>
        public IList<PointMapping> Points { get; set; } = new List<PointMapping>();
        public int NumAlignmentPoints { get; set; }
        public bool SetProjectAlignStatus { get; set; }
    }

    public class AlignLayerEventArgs : EventArgs
    {
        public IVisibleLayer VisibleLayer { get; set; }
        /// <summary>
        /// Starts empty for the same reason as in GlobalAlignmentEventArgs.
        /// </summary>
        public IList<PointMapping> Points { get; set; } = new List<PointMapping>();
        public int NumAlignmentPoints { get; set; }
    }

    public class AlignTilesEventArgs : EventArgs
    {
        public TileLayer TileLayer { get; set; }
        public TileLayerSelection Selection { get; set; }
        /// <summary>
        /// ManualStitch fills PlaneIndex and UseAllPlanes from the plane selection dialog.
        /// </summary>
        public int PlaneIndex { get; set; }
        public bool UseAllPlanes { get; set; }
    }
}
