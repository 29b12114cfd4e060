/*
 * Gives view models a common notifying base and a static event hub through which they ask the main
 * window for dialogs, screenshots, exports and restarts. Each request is raised synchronously.
 * Prompt-style requests pass an arguments object that the handler fills in, and the same object is
 * then returned to the caller. With no subscriber, callers get the defaults set in these argument
 * types: Cancel, Ignore or null. DialogViewModelBase stores a dialog result and closes the view
 * that registered itself. MessageBoxViewModel builds its buttons either from a preset or from
 * custom ones, and each button records its result and then asks the view to close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using Rendario.Applications.Perseus.Project;
using Rendario.Common;
using Rendario.Types;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog;
using Maps.Plugins.Interfaces.Types;
using Maps.Plugins.ViewModels;
using Maps.Plugins.ViewModels.Interfaces;
using Maps.Plugins.Views.Services.DialogFactoryService.Dialogs;

namespace Maps.UI.ViewModels
{
    /// <summary>Base of the view models and the hub through which they ask the main window for dialogs and viewer work.</summary>
    public abstract class ViewModelBase : Notifier
    {
        /// <summary>
        /// Can be set only from within this assembly.
        /// </summary>
        public static bool UseTopMostDialogs { get; internal set; }

        public static SplashScreenViewModel SplashScreen { get; set; }

        /// <summary>
        /// Joins the parts under the application base folder, so ("Eula", "Release.txt") becomes
        /// BaseDirectory\Eula\Release.txt.
        /// </summary>
        internal static string BesideExe(params string[] parts) => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.IO.Path.Combine(parts));

        internal static void ReportStartup(string message)
        {
            // The static is read once, so the check and the assignment use the same splash
            // instance. Without a splash, the message is dropped.
            var splash = SplashScreen;
            if (splash != null)
            {
                splash.Message = message;
            }
        }

        public static event EventHandler<RestartRequestEventArgs> RequestRestart;
        public static event EventHandler<ShowRegistrationDialogEventArgs> RequestShowRegistrationDialog;
        public static event EventHandler<ViewModelRequestEventArgs> RequestShowUserHelp;
        public static event EventHandler<ViewModelRequestEventArgs> RequestShowNewProject;
        public static event EventHandler<ViewModelRequestEventArgs> RequestShowImportProject;
        public static event EventHandler<ViewModelRequestEventArgs> RequestShowOpenProject;
        public static event EventHandler<ViewModelRequestEventArgs> RequestShowBugReport;
        public static event EventHandler RequestFiducialList;
        public static event EventHandler RequestProjectProperties;
        public static event EventHandler ShowTemplates;
        public static event EventHandler<EventArgs<TileSetTemplate>> CreateTemplate;
        public static event EventHandler<ShowStitchingOptionsEventArgs> StitchingOptionsPrompted;
        public static event EventHandler<CreateAnnotationEventArgs> CreateAnnotationPrompted;
        public static event EventHandler<MipOptionsEventArgs> MipOptionsPrompted;
        public static event EventHandler<ZPlaneSelectEventArgs> ZPlaneSelectDialogPrompted;
        public static event EventHandler<FiducialPromptEventArgs> FiducialPrompt;
        public static event EventHandler<ScreenshotRequestEventArgs> RequestScreenshot;
        public static event EventHandler<SaveSelectionRequestEventArgs> RequestSaveSelection;
        public static event EventHandler<RequestImageFromRegionEventArgs> RequestImageFromRegion;
        public static event EventHandler<DuplicateProjectEventArgs> DuplicateProjectPrompt;
        public static event EventHandler<SelectLayerGroupEventArgs> RequestSelectLayerGroup;

        /// <summary>
        /// These raisers return nothing, and with no subscriber the request is silently dropped.
        /// </summary>
        internal static void RaiseRestart(object sender, IEnumerable<string> extraArgs) => RequestRestart?.Invoke(sender, new RestartRequestEventArgs(extraArgs));
        internal static void RaiseShowRegistrationDialog(object sender, TileLayer layer) =>
            RequestShowRegistrationDialog?.Invoke(sender, new ShowRegistrationDialogEventArgs(layer));
        internal static void RaiseShowUserHelp(object sender, object vm) => RequestShowUserHelp?.Invoke(sender, new ViewModelRequestEventArgs(vm));
        internal static void RaiseShowNewProject(object sender, object vm) => RequestShowNewProject?.Invoke(sender, new ViewModelRequestEventArgs(vm));
        internal static void RaiseShowImportProject(object sender, object vm) => RequestShowImportProject?.Invoke(sender, new ViewModelRequestEventArgs(vm));
        internal static void RaiseShowOpenProject(object sender, object vm) => RequestShowOpenProject?.Invoke(sender, new ViewModelRequestEventArgs(vm));
        internal static void RaiseShowBugReport(object sender, object vm) => RequestShowBugReport?.Invoke(sender, new ViewModelRequestEventArgs(vm));
        internal static void RaiseProjectProperties(object sender) => RequestProjectProperties?.Invoke(sender, EventArgs.Empty);
        internal static void RaiseShowTemplates(object sender) => ShowTemplates?.Invoke(sender, EventArgs.Empty);
        internal static void RaiseCreateTemplate(object sender, TileSetTemplate template) => CreateTemplate?.Invoke(sender, new EventArgs<TileSetTemplate>(template));
        internal static void RaiseFiducialPrompt(object sender, FiducialPromptEventArgs e) => FiducialPrompt?.Invoke(sender, e);
        internal static void RaiseSaveSelection(object sender, SaveSelectionRequestEventArgs e) => RequestSaveSelection?.Invoke(sender, e);
        internal static void RaiseImageFromRegion(object sender, RequestImageFromRegionEventArgs e) => RequestImageFromRegion?.Invoke(sender, e);

        /// <summary>
        /// Returns null when no handler supplies a bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap RaiseScreenshot(object sender) => Raise(RequestScreenshot, sender, new ScreenshotRequestEventArgs()).Bitmap;
        /// <summary>
        /// Returns Ignore when no handler sets a solution.
        /// </summary>
        internal static DuplicateProjectSolution RaiseDuplicateProject(object sender, bool fromSameLocation) =>
            Raise(DuplicateProjectPrompt, sender, new DuplicateProjectEventArgs(fromSameLocation)).Solution;
        /// <summary>
        /// Null when no handler selects a group.
        /// </summary>
        internal static LayerGroup RaiseSelectLayerGroup(object sender) => Raise(RequestSelectLayerGroup, sender, new SelectLayerGroupEventArgs()).SelectedLayerGroup;
        internal static PromptResult PromptStitchingOptions(object sender, StitchingOptionsViewModel vm) =>
            Raise(StitchingOptionsPrompted, sender, new ShowStitchingOptionsEventArgs(vm)).PromptResult;
        internal static PromptResult PromptCreateAnnotation(object sender, CreateAnnotationViewModel vm) =>
            Raise(CreateAnnotationPrompted, sender, new CreateAnnotationEventArgs(vm)).PromptResult;
        internal static PromptResult PromptMipOptions(object sender, MipViewModel vm) => Raise(MipOptionsPrompted, sender, new MipOptionsEventArgs(vm)).PromptResult;
        internal static PromptResult PromptZPlane(object sender, ZPlaneSelectViewModel vm) => Raise(ZPlaneSelectDialogPrompted, sender, new ZPlaneSelectEventArgs(vm)).PromptResult;

        /// <summary>
        /// Handlers run before this returns, so any result they write on the arguments object can
        /// be read straight away by the caller.
        /// </summary>
        private static T Raise<T>(EventHandler<T> handler, object sender, T e)
        {
            handler?.Invoke(sender, e);
            return e;
        }

        public abstract class PromptEventArgs<TViewModel> : EventArgs
        {
            protected PromptEventArgs(TViewModel viewModel)
            {
                ViewModel = viewModel;
            }

            public TViewModel ViewModel { get; }
            /// <summary>
            /// Cancel unless a handler marks the prompt as Accepted.
            /// </summary>
            public PromptResult PromptResult { get; set; } = PromptResult.Cancel;
        }

        public class ShowStitchingOptionsEventArgs : PromptEventArgs<StitchingOptionsViewModel>
        {
            public ShowStitchingOptionsEventArgs(StitchingOptionsViewModel vm)
                : base(vm)
            {
            }
        }

        public class CreateAnnotationEventArgs : PromptEventArgs<CreateAnnotationViewModel>
        {
            public CreateAnnotationEventArgs(CreateAnnotationViewModel vm)
                : base(vm)
            {
            }
        }

        public class MipOptionsEventArgs : PromptEventArgs<MipViewModel>
        {
            public MipOptionsEventArgs(MipViewModel vm)
                : base(vm)
            {
            }
        }

        public class ZPlaneSelectEventArgs : PromptEventArgs<ZPlaneSelectViewModel>
        {
            public ZPlaneSelectEventArgs(ZPlaneSelectViewModel vm)
                : base(vm)
            {
            }
        }
    }

    /// <summary>Content of a dialog that closes itself: Close sets the result the dialog returns.</summary>
    public abstract class DialogViewModelBase : ViewModelBase, IViewAware, IDialogResultAware
    {
        /// <summary>
        /// Set by the view when it registers. Close does not fail if no view has registered.
        /// </summary>
        private ICloseableView view;

        /// <summary>
        /// Cancel until Close is called, so a dialog closed any other way reports Cancel.
        /// </summary>
        public Result DialogResult { get; private set; } = Result.Cancel;

        public void RegisterCloseableView(ICloseableView closeableView) => view = closeableView;

        protected void Close(Result result)
        {
            // The result is stored before the view closes, so code reading it after closing sees
            // the new value.
            DialogResult = result;
            view?.CloseView();
        }
    }

    public enum PromptResult
    {
        Cancel,
        Accepted
    }

    public class RestartRequestEventArgs : EventArgs
    {
        public RestartRequestEventArgs(IEnumerable<string> commandLineArgs)
        {
            CommandLineArgs = commandLineArgs;
        }

        public IEnumerable<string> CommandLineArgs { get; }
    }

    public class ShowRegistrationDialogEventArgs : EventArgs
    {
        public ShowRegistrationDialogEventArgs(TileLayer currentTileLayer)
        {
            CurrentTileLayer = currentTileLayer;
        }

        public TileLayer CurrentTileLayer { get; }
    }

    public class ViewModelRequestEventArgs : EventArgs
    {
        public ViewModelRequestEventArgs(object requestingViewModel)
        {
            RequestingViewModel = requestingViewModel;
        }

        public object RequestingViewModel { get; }
    }

    public class FiducialPromptEventArgs : EventArgs
    {
        public FiducialPromptEventArgs(bool retryPrompt, string infoText, object fiducialViewModel)
        {
            RetryPrompt = retryPrompt;
            InfoText = infoText;
            FiducialViewModel = fiducialViewModel;
        }

        public bool RetryPrompt { get; }
        public string InfoText { get; }
        public object FiducialViewModel { get; }
    }

    public class ScreenshotRequestEventArgs : EventArgs
    {
        public System.Drawing.Bitmap Bitmap { get; set; }
    }

    /// <summary>A viewer region: stage position of its corner (metres), size and the viewer's rotation.</summary>
    public class SelectionArea
    {
        public SelectionArea(PointD location, RegionSize size, PluginAngle viewerRotation)
        {
            Location = location;
            Size = size;
            ViewerRotation = viewerRotation;
        }

        public PointD Location { get; }
        public RegionSize Size { get; }
        public PluginAngle ViewerRotation { get; }
    }

    public class RequestImageFromRegionEventArgs : EventArgs
    {
        public RequestImageFromRegionEventArgs(SelectionArea area, System.Drawing.Size targetSize)
        {
            Area = area;
            TargetSize = targetSize;
        }

        public SelectionArea Area { get; }
        public System.Drawing.Size TargetSize { get; }
    }

    public class SaveSelectionRequestEventArgs : RequestImageFromRegionEventArgs
    {
        public SaveSelectionRequestEventArgs(SelectionArea area, System.Drawing.Size targetSize, ImageFormat fileFormat, string filename, bool addScaleBar)
            : base(area, targetSize)
        {
            FileFormat = fileFormat;
            Filename = filename;
            AddScaleBar = addScaleBar;
        }

        public ImageFormat FileFormat { get; }
        public string Filename { get; }
        public bool AddScaleBar { get; }
    }

    public enum DuplicateProjectSolution
    {
        /// <summary>
        /// Listed first, so it is the enum's default value, and it is also the initial Solution.
        /// </summary>
        Ignore,
        OpenExisting,
        KeepBoth
    }

    public class DuplicateProjectEventArgs : EventArgs
    {
        public DuplicateProjectEventArgs(bool fromSameLocation)
        {
            FromSameLocation = fromSameLocation;
        }

        public bool FromSameLocation { get; }
        public DuplicateProjectSolution Solution { get; set; } = DuplicateProjectSolution.Ignore;
    }

    public class SelectLayerGroupEventArgs : EventArgs
    {
        public LayerGroup SelectedLayerGroup { get; set; }
    }

    public class MessageBoxViewButton
    {
        public MessageBoxViewButton(string text, Result result, bool isDefault, bool isCancel)
        {
            Text = text;
            Result = result;
            IsDefault = isDefault;
            IsCancel = isCancel;
        }

        public string Text { get; }
        public Result Result { get; }
        public bool IsDefault { get; }
        public bool IsCancel { get; }
        /// <summary>
        /// Filled in by MessageBoxViewModel.ButtonList.
        /// </summary>
        public ICommand Command { get; internal set; }
    }

    /// <summary>Preset buttons, or custom ones placed right to left in the order added; a button sets DialogResult and raises CloseRequested.</summary>
    public class MessageBoxViewModel : ViewModelBase
    {
        /// <summary>
        /// When not empty, these buttons replace the preset buttons.
        /// </summary>
        private readonly List<MessageBoxViewButton> custom = new List<MessageBoxViewButton>();
        private bool notAgain;

        public event EventHandler CloseRequested;

        public string Text { get; set; }
        public ButtonPreset Buttons { get; set; }
        public DialogIcon Image { get; set; }
        public string CustomImageSource { get; set; }
        public bool ShowNotAgain { get; set; }
        public bool NotAgain { get => notAgain; set => Set(ref notAgain, value); }
        public Result DialogResult { get; private set; } = Result.Cancel;

        public void AddCustomButton(string text, Result result, bool isDefault, bool isCancel) => custom.Add(new MessageBoxViewButton(text, result, isDefault, isCancel));

        public void AddCustomButton(MessageBoxViewButton button) => custom.Add(button);

        public IList<MessageBoxViewButton> ButtonList
        {
            get
            {
                // New button objects and new commands are built on every read, and custom buttons
                // get their Command replaced each time.
                var results = PresetButtons.Of(Buttons);
                // Custom buttons are reversed, so adding A then B lists B, A. For presets, the
                // first result is the default button and the last is the cancel button; with a
                // single result, one button has both flags.
                var buttons = custom.Count > 0 ? Enumerable.Reverse(custom).ToList()
                    : results.Select((r, i) => new MessageBoxViewButton(PresetButtons.Text(r), r, i == 0, i == results.Length - 1)).ToList();
                buttons.ForEach(b => b.Command = new UiRelayCommand(() =>
                {
                    // The result is set before CloseRequested is raised, so handlers closing the
                    // view read the chosen result.
                    DialogResult = b.Result;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }));
                return buttons;
            }
        }
    }
}
