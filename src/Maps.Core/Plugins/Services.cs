/*
 * Maps' implementations of the plug-in services. LayoutService moves between layouts, and
 * ProjectService re-raises Rendario project loads as plug-in events. LayersManagerService reads
 * the current project through IProjectService each time it is asked. ViewerService and
 * ViewerSuspendService hold the viewer that is handed to them. The suspend service counts nested
 * suspends under a lock and raises SuspendedChanged only on the step from 0 to 1 and from 1 back
 * to 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Project;
using Rendario.Common;
using Rendario.Types;
using Rendario.Applications.Perseus.Views.Interfaces;

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Holds Maps' six layouts; switching finishes the current layout and begins the new one
    /// against the panel switcher.
    /// </summary>
    public class LayoutService : ILayoutService
    {
        /// <summary>
        /// This switcher is fixed at construction; every layout begins and finishes against it.
        /// </summary>
        private readonly ILayoutPanelsSwitcher panelsSwitcher;

        public LayoutService(ILayoutPanelsSwitcher panelsSwitcher)
        {
            this.panelsSwitcher = panelsSwitcher;
        }

        /// <summary>
        /// These are slots for the six layouts. SwitchToLayout accepts any layout, not only these.
        /// </summary>
        public ILayout DefaultLayout { get; set; }
        public ILayout RightPanelLayout { get; set; }
        public ILayout ManualStitchAlignmentLayout { get; set; }
        public ILayout LiveImagingLayout { get; set; }
        public ILayout ZStackViewerLayout { get; set; }
        public ILayout VolumeScopeLayout { get; set; }

        public ILayout CurrentLayout { get; private set; }

        public void SwitchToLayout(ILayout layout)
        {
            // The first switch has no current layout, so nothing is finished. Switching to the
            // current layout finishes it and then begins it again.
            CurrentLayout?.Finish(panelsSwitcher);
            CurrentLayout = layout;
            // layout must not be null, because its Name is read here.
            Log.Trace("Switching to layout " + layout.Name);
            layout.Begin(panelsSwitcher);
        }
    }

    /// <summary>
    /// The plug-ins' view of Rendario's project manager.
    /// </summary>
    public class ProjectService : IProjectService
    {
        private readonly IProjectManager projectManager;

        public ProjectService(IProjectManager projectManager)
        {
            this.projectManager = projectManager;
            // Subscribing in the constructor means a load is forwarded only if it ends after this
            // service was created.
            projectManager.ProjectLoadEnd += OnProjectLoadEnd;
        }

        public PerseusProject CurrentProject => projectManager.CurrentProject;

        public event EventHandler<ProjectLoadEndEventArgs> ProjectLoadEnd;

        private void OnProjectLoadEnd(object sender, EventArgs<PerseusProject> e)
        {
            // Rendario's EventArgs<PerseusProject>.Data is rewrapped so plug-ins see only their
            // own args type.
            ProjectLoadEnd?.Invoke(this, new ProjectLoadEndEventArgs(e.Data));
        }
    }

    /// <summary>
    /// VisibleLayers is rebuilt on every read and returned as a new list. The ?. makes the whole
    /// chain null when no project is open, which becomes an empty list. The visible image layers
    /// come first, then the tile images of all tile layers in layer order.
    /// </summary>
    public class LayersManagerService : ILayersManagerService
    {
        private readonly IProjectService projectService;

        public LayersManagerService(IProjectService projectService)
        {
            this.projectService = projectService;
        }

        /// <summary>What the viewers draw: the visible image layers and every tile that has an image, at its place.</summary>
        public IEnumerable<IVisibleLayer> VisibleLayers =>
            projectService.CurrentProject?.Layers.OfType<IVisibleLayer>().Where(l => l.Visible)
                .Concat(projectService.CurrentProject.TileLayers.SelectMany(l => l.TileImages())).ToList()
            ?? new List<IVisibleLayer>();
    }

    public class ViewerService : IViewerService
    {
        public IViewer Viewer { get; private set; }

        public void SetViewer(IViewer viewer)
        {
            Viewer = viewer;
        }
    }

    public class ViewerSuspendService : IViewerSuspendService
    {
        private readonly object sync = new object();
        /// <summary>
        /// suspendCount is the number of Suspend calls not yet matched by Resume; Change keeps it
        /// at zero or above.
        /// </summary>
        private int suspendCount;

        public IViewer Viewer { get; private set; }

        public bool IsSuspended
        {
            get
            {
                lock (sync)
                {
                    return suspendCount > 0;
                }
            }
        }

        public event EventHandler SuspendedChanged;

        public void SetViewer(IViewer viewer)
        {
            Viewer = viewer;
        }

        public void Suspend()
        {
            Change(+1);
        }

        public void Resume()
        {
            Change(-1);
        }

        private void Change(int step)
        {
            bool changed;
            lock (sync)
            {
                // A Resume with nothing suspended is ignored: the count stays at 0 and no event is
                // raised.
                if (step < 0 && suspendCount == 0)
                {
                    return;
                }

                suspendCount += step;
                // For example, Suspend, Suspend, Resume, Resume moves the count 1, 2, 1, 0, and
                // only the first and the last call raise SuspendedChanged.
                changed = suspendCount == (step > 0 ? 1 : 0);
            }

            // The event is raised after the lock is released, so handlers do not hold it. The
            // count may already have moved again by the time a handler reads IsSuspended.
            if (changed)
            {
                SuspendedChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
