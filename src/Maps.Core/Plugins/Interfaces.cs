/*
 * Contracts and value types shared by Maps and its plug-ins: dialog button and result enums,
 * layouts and the panel flags they set, and services for the UI thread, the project, layers, the
 * viewer and viewer suspension. It also defines immutable data for viewer regions, with lengths in
 * meters and angles in degrees. Every data class and struct here is set only through its
 * constructor, and the two measure structs can only be built through their From... factories.
 */
using System;
using System.Collections.Generic;
using Maps.Plugins.Interfaces.Types;
using Rendario.Applications.Perseus.Project;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Maps.Plugins.Interfaces
{
    /// <summary>
    /// A sample holder offered when the project's holder is changed.
    /// </summary>
    public interface IHolderInfo
    {
    }
}

namespace Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs.MessageDialog
{
    /// <summary>
    /// PresetButtons.Of maps each preset to its buttons. OkOnly, and any value not listed there,
    /// gives a single OK. DecisionButtons gives the same Yes/No pair as YesNo. None and Custom give
    /// no buttons.
    /// </summary>
    public enum ButtonPreset
    {
        OkOnly,
        OkCancel,
        DecisionButtons,
        YesNo,
        YesNoCancel,
        None,
        Custom
    }

    public enum DialogIcon
    {
        None,
        Information,
        Warning,
        Error,
        Question
    }

    /// <summary>
    /// None is the default value (0), but DialogHost starts a dialog's result at Cancel.
    /// </summary>
    public enum Result
    {
        None,
        OK,
        /// <summary>
        /// Ok is an alias with the same value as OK, so a comparison against either name matches
        /// both.
        /// </summary>
        Ok = OK,
        Cancel,
        Yes,
        No
    }
}

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>
    /// LayoutService calls Finish on the outgoing layout before Begin on the incoming one, and
    /// passes the same switcher to both.
    /// </summary>
    public interface ILayout
    {
        void Begin(ILayoutPanelsSwitcher panelSwitcher);

        void Finish(ILayoutPanelsSwitcher panelSwitcher);

        string Name { get; }
    }

    /// <summary>
    /// These are the flags a layout sets in Begin and Finish to show, hide, expand or allow the
    /// program's panels.
    /// </summary>
    public interface ILayoutPanelsSwitcher
    {
        bool MainControlsIsExpanded { get; set; }
        bool MicroscopePanelIsExpanded { get; set; }
        bool ManualStitchAlignmentIsVisible { get; set; }
        bool MicroscopePanelIsVisible { get; set; }
        bool RangeEditPanelIsVisible { get; set; }
        bool ZStackViewerIsVisible { get; set; }
        bool PluginPanelIsVisible { get; set; }
        bool LiveImagingIsVisible { get; set; }
        bool MiniViewerIsVisible { get; set; }
        bool RightPanelIsVisible { get; set; }
        bool MainControlsIsVisible { get; set; }
        bool JobControlIsVisible { get; set; }
        bool MainViewerIsVisible { get; set; }
        bool WorkflowPanelAvailable { get; set; }
        bool MainControlsAvailable { get; set; }
        bool CanChangeProject { get; set; }
        bool SitePanelAllowed { get; set; }
    }

    /// <summary>
    /// The key the layout service is found by; Maps casts it to LayoutService.
    /// </summary>
    public interface ILayoutService
    {
    }

    /// <summary>
    /// Runs work on the UI thread.
    /// </summary>
    public interface IDispatcherService
    {
        void BeginInvoke(Delegate method, params object[] args);

        void Invoke(Delegate method, params object[] args);
    }

    /// <summary>
    /// ProjectService creates this from the project carried by Rendario's ProjectLoadEnd event.
    /// </summary>
    public class ProjectLoadEndEventArgs : EventArgs
    {
        public ProjectLoadEndEventArgs(PerseusProject project)
        {
            Project = project;
        }

        public PerseusProject Project { get; }
    }

    public interface IProjectService
    {
        PerseusProject CurrentProject { get; }

        event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;
    }

    public interface ILayersManagerService
    {
        /// <summary>
        /// Maps' LayersManagerService returns an empty list, not null, while no project is open.
        /// </summary>
        IEnumerable<IVisibleLayer> VisibleLayers { get; }
    }

    public interface IViewerService
    {
        IViewer Viewer { get; }
    }

    /// <summary>
    /// Lets plug-ins suspend the viewer's redrawing; nested suspends need as many resumes.
    /// </summary>
    public interface IViewerSuspendService
    {
        /// <summary>
        /// In ViewerSuspendService this is true while at least one Suspend has no matching Resume.
        /// </summary>
        bool IsSuspended { get; }

        event EventHandler SuspendedChanged;

        void Suspend();

        void Resume();
    }

    /// <summary>
    /// A viewer area: stage position of its corner in meters, size in meters, rotation in degrees.
    /// </summary>
    public class ViewerDragData
    {
        public ViewerDragData(double x, double y, double width, double height, double rotation)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            Rotation = rotation;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Rotation { get; }
    }

    /// <summary>
    /// Pairs a viewer area with a target size, given as whole-number width and height.
    /// </summary>
    public class AreaSelectionDetails
    {
        public AreaSelectionDetails(ViewerDragData windowData, System.Drawing.Size targetSize)
        {
            WindowData = windowData;
            TargetSize = targetSize;
        }

        public ViewerDragData WindowData { get; }

        public System.Drawing.Size TargetSize { get; }
    }

    /// <summary>
    /// A plug-in's request for an image of a viewer region.
    /// </summary>
    public class ViewerImageCreationEventArgs : EventArgs
    {
        /// <summary>
        /// The stage position may lack X, Y or both, because both are nullable; the region size
        /// always has both dimensions.
        /// </summary>
        public ViewerImageCreationEventArgs(StagePosition stagePosition, RegionSize regionSize, PluginAngle viewerRotation, System.Drawing.Size targetImageSize)
        {
            StagePosition = stagePosition;
            RegionSize = regionSize;
            ViewerRotation = viewerRotation;
            TargetImageSize = targetImageSize;
        }

        public StagePosition StagePosition { get; }

        public RegionSize RegionSize { get; }

        public PluginAngle ViewerRotation { get; }

        public System.Drawing.Size TargetImageSize { get; }
    }
}

namespace Maps.Plugins.Interfaces.Types
{
    /// <summary>
    /// The private constructor means lengths are made through FromMeters; default(PluginLength) is
    /// 0 m.
    /// </summary>
    public struct PluginLength
    {
        private PluginLength(double meters)
        {
            Meters = meters;
        }

        public double Meters { get; }

        public static PluginLength FromMeters(double meters) => new PluginLength(meters);
    }

    /// <summary>
    /// MeasureExtensions turns this into Rendario's Angle, or into plain degrees, by reading
    /// Degrees.
    /// </summary>
    public struct PluginAngle
    {
        private PluginAngle(double degrees)
        {
            Degrees = degrees;
        }

        public double Degrees { get; }

        public static PluginAngle FromDegrees(double degrees) => new PluginAngle(degrees);
    }

    /// <summary>
    /// Either coordinate may be null, so the position can be given on one axis only.
    /// </summary>
    public class StagePosition
    {
        public StagePosition(PluginLength? x, PluginLength? y)
        {
            X = x;
            Y = y;
        }

        public PluginLength? X { get; }

        public PluginLength? Y { get; }
    }

    public class RegionSize
    {
        public RegionSize(PluginLength width, PluginLength height)
        {
            Width = width;
            Height = height;
        }

        public PluginLength Width { get; }

        public PluginLength Height { get; }
    }
}
