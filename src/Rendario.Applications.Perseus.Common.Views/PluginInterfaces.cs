/*
 * Declares the host's plug-in contracts: marker interfaces that select plug-in controls, dispatch
 * onto the UI thread, layouts and the main-window panels they toggle, message and progress
 * dialogs, and the request for a new tile set. Plug-ins see tile-set templates only through the
 * read-only ITileSetTemplate, and Adapters wraps the project's TileSetTemplate to supply it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>
    /// Empty markers with no members; they serve as the type argument of
    /// IUIPluginContainer.GetControls to choose which plug-in controls are wanted.
    /// </summary>
    public interface IMicroscopeControl { }
    public interface IPluginPanelControl { }
    public interface IStatusBarControl { }
    public interface IToolbarControl { }

    /// <summary>The controls of the active plug-ins that implement the marker T.</summary>
    public interface IUIPluginContainer
    {
        /// <summary>
        /// Yields the controls for marker T, e.g. GetControls&lt;IToolbarControl&gt;() for toolbar
        /// controls.
        /// </summary>
        IEnumerable<Control> GetControls<T>();
    }

    /// <summary>Runs a delegate on the UI thread.</summary>
    public interface IDispatcherService
    {
        /// <summary>
        /// Invoke hands back the delegate's return value; BeginInvoke returns nothing to the
        /// caller.
        /// </summary>
        object Invoke(Delegate method, params object[] args);
        void BeginInvoke(Delegate method, params object[] args);
    }

    /// <summary>A tile-set template as plug-ins see it: read-only.</summary>
    public interface ITileSetTemplate
    {
        string Name { get; }
        int Rows { get; }
        int Columns { get; }
        double HorizontalOverlap { get; }
        double VerticalOverlap { get; }
        /// <summary>
        /// Only the channel names are exposed; the channel objects themselves stay out of plug-in
        /// reach.
        /// </summary>
        IEnumerable<string> ChannelNames { get; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>
    /// Set-only, so the host hands the implementer a dispatcher and nothing can read it back
    /// through this interface.
    /// </summary>
    public interface IDispatcherContainer
    {
        Dispatcher Dispatcher { set; }
    }

    /// <summary>
    /// Begin and Finish receive the panel switcher so a layout can set panel visibilities when it
    /// is entered and left.
    /// </summary>
    public interface ILayout
    {
        string Name { get; }
        void Begin(ILayoutPanelsSwitcher panelSwitcher);
        void Finish(ILayoutPanelsSwitcher panelSwitcher);
    }

    /// <summary>The panels of the main window a layout shows or hides; the window's view model implements it.</summary>
    public interface ILayoutPanelsSwitcher
    {
        Visibility PluginPanelVisibility { get; set; }
        Visibility ZStackViewerVisibility { get; set; }
        Visibility MiniViewerVisibility { get; set; }
        Visibility MainViewerVisibility { get; set; }
        Visibility GlobalAlignmentViewerVisibility { get; set; }
        Visibility AlignmentViewerVisibility { get; set; }
        Visibility AlignmentSplitterVisibility { get; set; }
        Visibility FineAlignmentControlsVisibility { get; set; }
        Visibility LiveImagingVisibility { get; set; }
        Visibility ManualStitchAlignmentVisibility { get; set; }
        Visibility HolderAlignmentPaneVisibility { get; set; }
        Visibility MicroscopePanelVisibility { get; set; }
        Visibility MainControlsVisibility { get; set; }
        Visibility JobControlVisibility { get; set; }
        Visibility RangeEditPanelVisibility { get; set; }
        /// <summary>
        /// Unlike the Visibility members these are plain flags: the expansion of two panels and
        /// whether the project may be changed.
        /// </summary>
        bool MicroscopePanelIsExpanded { get; set; }
        bool MainControlsIsExpanded { get; set; }
        bool CanChangeProject { get; set; }
    }

    /// <summary>
    /// One read-only layout per screen mode; the interface offers no switching, only the layouts to
    /// pick from.
    /// </summary>
    public interface ILayoutService
    {
        ILayout DefaultLayout { get; }
        ILayout AlignmentLayout { get; }
        ILayout GlobalAlignmentLayout { get; }
        ILayout FineAlignmentLayout { get; }
        ILayout ManualStitchAlignmentLayout { get; }
        ILayout LiveImagingLayout { get; }
        ILayout HolderAlignmentLayout { get; }
        ILayout ZStackViewerLayout { get; }
    }

    /// <summary>Dialogs for services and plug-ins; callable from any thread.</summary>
    public interface IMessageService
    {
        /// <summary>Shows the view in a modal window; returns when it closes.</summary>
        void ShowCustomDialog(string caption, Control view);

        /// <summary>
        /// cancelled handles the user's cancel; the shorter overload leaves out the cancellable and
        /// showProgress flags.
        /// </summary>
        IProgressDialog ShowProgressDialog(string caption, string text, bool cancellable, bool showProgress, EventHandler cancelled);
        IProgressDialog ShowProgressDialog(string caption, string text, EventHandler cancelled);
    }

    /// <summary>An open progress window; callable from any thread.</summary>
    public interface IProgressDialog
    {
        void UpdateProgress(int percent);
        void UpdateText(string text);
        void Close();
    }

    public interface ITileLayerCreationServiceHandler
    {
        /// <summary>Raised on the UI thread; the handler asks the user and fills in the answer.</summary>
        event EventHandler<TileCreationEventArgs> ShowNewTileSetPrompt;

        /// <summary>Asks the user for a new tile set (name, manager, template); Ok tells whether they confirmed.</summary>
        TileCreationEventArgs RequestNewTileSet(string initialTileLayerName, object initialTileLayerManager);
    }

    /// <summary>
    /// The Initial members are the proposal passed in and stay fixed; Ok and the other settable
    /// members carry the answer back to the requester.
    /// </summary>
    public class TileCreationEventArgs : EventArgs
    {
        public TileCreationEventArgs(string initialTileLayerName, object initialTileLayerManager)
        {
            InitialTileLayerName = initialTileLayerName;
            InitialTileLayerManager = initialTileLayerManager;
        }

        public string InitialTileLayerName { get; }
        public object InitialTileLayerManager { get; }
        public bool Ok { get; set; }
        public string TileLayerName { get; set; }
        public object TileLayerManager { get; set; }
        public ITileSetTemplate TileSetTemplate { get; set; }
    }
}

namespace Rendario.Applications.Perseus.Plugin.Adapters
{
    /// <summary>
    /// Wraps project types in their plug-in interfaces.
    /// </summary>
    public static class Adapters
    {
        public static ITileSetTemplate CreateAdapter(TileSetTemplate template)
        {
            return new TileSetTemplateAdapter(template);
        }

        /// <summary>
        /// Wraps without copying: each property reads the wrapped template when called, so later
        /// changes to it show through.
        /// </summary>
        private sealed class TileSetTemplateAdapter : ITileSetTemplate
        {
            private readonly TileSetTemplate template;

            public TileSetTemplateAdapter(TileSetTemplate template)
            {
                this.template = template;
            }

            public string Name => template.Name;
            public int Rows => template.Rows;
            public int Columns => template.Columns;
            public double HorizontalOverlap => template.HorizontalOverlap;
            public double VerticalOverlap => template.VerticalOverlap;
            /// <summary>
            /// Builds a new list of names on each read, so a list a caller holds does not follow
            /// later channel changes.
            /// </summary>
            public IEnumerable<string> ChannelNames => template.Channels.Select(c => c.Name).ToList();
        }
    }
}
