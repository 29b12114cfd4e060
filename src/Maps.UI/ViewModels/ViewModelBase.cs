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
        public static bool UseTopMostDialogs { get; internal set; }

        public static SplashScreenViewModel SplashScreen { get; set; }

        internal static string BesideExe(params string[] parts) => System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, System.IO.Path.Combine(parts));

        internal static void ReportStartup(string message)
        {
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
        public static event EventHandler<MipOptionssEventArgs> MipOptionsPrompted;
        public static event EventHandler<ZPlaneSelectEventArgs> ZPlaneSelectDialogPrompted;
        public static event EventHandler<FiducialPromptEventArgs> FiducialPrompt;
        public static event EventHandler<ScreenshotRequestEventArgs> RequestScreenshot;
        public static event EventHandler<SaveSelectionRequestEventArgs> RequestSaveSelection;
        public static event EventHandler<RequestImageFromRegionEventArgs> RequestImageFromRegion;
        public static event EventHandler<DuplicateProjectEventArgs> DuplicateProjectPrompt;
        public static event EventHandler<SelectLayerGroupEventArgs> RequestSelectLayerGroup;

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

        internal static System.Drawing.Bitmap RaiseScreenshot(object sender) => Raise(RequestScreenshot, sender, new ScreenshotRequestEventArgs()).Bitmap;
        internal static DuplicateProjectSolution RaiseDuplicateProject(object sender, bool fromSameLocation) =>
            Raise(DuplicateProjectPrompt, sender, new DuplicateProjectEventArgs(fromSameLocation)).Solution;
        internal static LayerGroup RaiseSelectLayerGroup(object sender) => Raise(RequestSelectLayerGroup, sender, new SelectLayerGroupEventArgs()).SelectedLayerGroup;
        internal static PromptResult PromptStitchingOptions(object sender, StitchingOptionsViewModel vm) =>
            Raise(StitchingOptionsPrompted, sender, new ShowStitchingOptionsEventArgs(vm)).PromptResult;
        internal static PromptResult PromptCreateAnnotation(object sender, CreateAnnotationViewModel vm) =>
            Raise(CreateAnnotationPrompted, sender, new CreateAnnotationEventArgs(vm)).PromptResult;
        internal static PromptResult PromptMipOptions(object sender, MipViewModel vm) => Raise(MipOptionsPrompted, sender, new MipOptionssEventArgs(vm)).PromptResult;
        internal static PromptResult PromptZPlane(object sender, ZPlaneSelectViewModel vm) => Raise(ZPlaneSelectDialogPrompted, sender, new ZPlaneSelectEventArgs(vm)).PromptResult;

        private static T Raise<T>(EventHandler<T> handler, object sender, T e)
        {
            handler?.Invoke(sender, e);
            return e;
        }

        public abstract class PromptEventArgs<TViewModel>(TViewModel viewModel) : EventArgs
        {
            public TViewModel ViewModel { get; } = viewModel;
            public PromptResult PromptResult { get; set; } = PromptResult.Cancel;
        }

        public class ShowStitchingOptionsEventArgs(StitchingOptionsViewModel vm) : PromptEventArgs<StitchingOptionsViewModel>(vm);
        public class CreateAnnotationEventArgs(CreateAnnotationViewModel vm) : PromptEventArgs<CreateAnnotationViewModel>(vm);
        public class MipOptionssEventArgs(MipViewModel vm) : PromptEventArgs<MipViewModel>(vm);
        public class ZPlaneSelectEventArgs(ZPlaneSelectViewModel vm) : PromptEventArgs<ZPlaneSelectViewModel>(vm);
    }

    /// <summary>Content of a dialog that closes itself: Close sets the result the dialog returns.</summary>
    public abstract class DialogViewModelBase : ViewModelBase, IViewAware, IDialogResultAware
    {
        private ICloseableView view;

        public Result DialogResult { get; private set; } = Result.Cancel;

        public void RegisterCloseableView(ICloseableView closeableView) => view = closeableView;

        protected void Close(Result result)
        {
            DialogResult = result;
            view?.CloseView();
        }
    }

    public enum PromptResult
    {
        Cancel,
        Accepted
    }

    public class RestartRequestEventArgs(IEnumerable<string> commandLineArgs) : EventArgs
    {
        public IEnumerable<string> CommandLineArgs { get; } = commandLineArgs;
    }

    public class ShowRegistrationDialogEventArgs(TileLayer currentTileLayer) : EventArgs
    {
        public TileLayer CurrentTileLayer { get; } = currentTileLayer;
    }

    public class ViewModelRequestEventArgs(object requestingViewModel) : EventArgs
    {
        public object RequestingViewModel { get; } = requestingViewModel;
    }

    public class FiducialPromptEventArgs(bool retryPrompt, string infoText, object fiducialViewModel) : EventArgs
    {
        public bool RetryPrompt { get; } = retryPrompt;
        public string InfoText { get; } = infoText;
        public object FiducialViewModel { get; } = fiducialViewModel;
    }

    public class ScreenshotRequestEventArgs : EventArgs
    {
        public System.Drawing.Bitmap Bitmap { get; set; }
    }

    /// <summary>A viewer region: stage position of its corner (metres), size and the viewer's rotation.</summary>
    public class SelectionArea(PointD location, RegionSize size, PluginAngle viewerRotation)
    {
        public PointD Location { get; } = location;
        public RegionSize Size { get; } = size;
        public PluginAngle ViewerRotation { get; } = viewerRotation;
    }

    public class RequestImageFromRegionEventArgs(SelectionArea area, System.Drawing.Size targetSize) : EventArgs
    {
        public SelectionArea Area { get; } = area;
        public System.Drawing.Size TargetSize { get; } = targetSize;
    }

    public class SaveSelectionRequestEventArgs(SelectionArea area, System.Drawing.Size targetSize, ImageFormat fileFormat, string filename, bool addScaleBar)
        : RequestImageFromRegionEventArgs(area, targetSize)
    {
        public ImageFormat FileFormat { get; } = fileFormat;
        public string Filename { get; } = filename;
        public bool AddScaleBar { get; } = addScaleBar;
    }

    public enum DuplicateProjectSolution
    {
        Ignore,
        OpenExisting,
        KeepBoth
    }

    public class DuplicateProjectEventArgs(bool fromSameLocation) : EventArgs
    {
        public bool FromSameLocation { get; } = fromSameLocation;
        public DuplicateProjectSolution Solution { get; set; } = DuplicateProjectSolution.Ignore;
    }

    public class SelectLayerGroupEventArgs : EventArgs
    {
        public LayerGroup SelectedLayerGroup { get; set; }
    }

    public class MessageBoxViewButton(string text, Result result, bool isDefault, bool isCancel)
    {
        public string Text { get; } = text;
        public Result Result { get; } = result;
        public bool IsDefault { get; } = isDefault;
        public bool IsCancel { get; } = isCancel;
        public ICommand Command { get; internal set; }
    }

    /// <summary>Preset buttons, or custom ones placed right to left in the order added; a button sets DialogResult and raises CloseRequested.</summary>
    public class MessageBoxViewModel : ViewModelBase
    {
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
                var results = PresetButtons.Of(Buttons);
                var added = custom.Count > 0 ? Enumerable.Reverse(custom).ToList()
                    : results.Select((r, i) => new MessageBoxViewButton(PresetButtons.Text(r), r, i == 0, i == results.Length - 1)).ToList();
                added.ForEach(b => b.Command = new UiRelayCommand(() =>
                {
                    DialogResult = b.Result;
                    CloseRequested?.Invoke(this, EventArgs.Empty);
                }));
                return added;
            }
        }
    }
}
