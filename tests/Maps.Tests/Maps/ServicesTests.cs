/*
 * Tests three Maps services with small hand-made fakes. LayoutService must finish the current
 * layout before it begins the next, passing each layout the switcher it was built with.
 * WorkflowService must register, start and end a workflow and raise its start, size-request and
 * end events in that order. LayersManagerService, reached through a ProjectService over a
 * ProjectManager in a temporary folder, must offer one visible layer for each tile that has an
 * image, placed from the tile layer's origin, tile size and overlap.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Interfaces.Workflow;
using Maps.Plugins.Services;
using Maps.Tests.Rendario;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace Maps.Tests.Maps
{
    public class ServicesTests
    {
        /// <summary>
        /// A plain property bag; the layout test only needs a non-null switcher to be handed on.
        /// </summary>
        private class Switcher : ILayoutPanelsSwitcher
        {
            public bool MainControlsIsExpanded { get; set; }
            public bool MicroscopePanelIsExpanded { get; set; }
            public bool ManualStitchAlignmentIsVisible { get; set; }
            public bool MicroscopePanelIsVisible { get; set; }
            public bool RangeEditPanelIsVisible { get; set; }
            public bool ZStackViewerIsVisible { get; set; }
            public bool PluginPanelIsVisible { get; set; }
            public bool LiveImagingIsVisible { get; set; }
            public bool MiniViewerIsVisible { get; set; }
            public bool RightPanelIsVisible { get; set; }
            public bool MainControlsIsVisible { get; set; }
            public bool JobControlIsVisible { get; set; }
            public bool MainViewerIsVisible { get; set; }
            public bool WorkflowPanelAvailable { get; set; }
            public bool MainControlsAvailable { get; set; }
            public bool CanChangeProject { get; set; }
            public bool SitePanelAllowed { get; set; }
        }

        /// <summary>
        /// Records each call into a list shared by both layouts, so one list shows the order of
        /// calls across layouts.
        /// </summary>
        private class Layout : ILayout
        {
            private readonly List<string> calls;

            public Layout(string name, List<string> calls)
            {
                Name = name;
                this.calls = calls;
            }

            public string Name { get; }

            /// <summary>
            /// The trailing True or False tells whether a switcher was passed in, so "Begin A True"
            /// shows that the service hands its own switcher on.
            /// </summary>
            public void Begin(ILayoutPanelsSwitcher panelSwitcher) => calls.Add("Begin " + Name + " " + (panelSwitcher != null));

            public void Finish(ILayoutPanelsSwitcher panelSwitcher) => calls.Add("Finish " + Name + " " + (panelSwitcher != null));
        }

        [Fact]
        public void SwitchingFinishesTheOldLayoutAndBeginsTheNew()
        {
            var calls = new List<string>();
            var service = new LayoutService(new Switcher());
            var first = new Layout("A", calls);
            var second = new Layout("B", calls);
            service.SwitchToLayout(first);
            service.SwitchToLayout(second);
            // The first switch has nothing to finish, so the list opens with Begin A; the second
            // finishes A before it begins B.
            Assert.Equal(new[] { "Begin A True", "Finish A True", "Begin B True" }, calls);
            Assert.Same(second, service.CurrentLayout);
        }

        private class Workflow : IWorkflow
        {
            public event PropertyChangedEventHandler PropertyChanged;
            public string Name => "W";
            public IList<IWorkflowStep> Steps { get; } = new List<IWorkflowStep>();
            public IWorkflowStep CurrentStep => null;
            /// <summary>
            /// Counts Start calls, so the test can tell that StartWorkflow starts the workflow
            /// exactly once.
            /// </summary>
            public int Starts { get; private set; }
            public void Start() => Starts++;
        }

        [Fact]
        public void WorkflowServiceRaisesStartEndAndSizeEvents()
        {
            var service = new WorkflowService();
            var workflow = new Workflow();
            var events = new List<string>();
            service.WorkflowStarted += (s, e) => events.Add("started");
            service.WorkflowEnded += (s, e) => events.Add("ended");
            // The size enum values are concatenated into the text, so they appear by name, as in
            // "panel Full".
            service.ChangePanelSizeRequested += (s, e) => events.Add("panel " + e.Size);
            service.ChangeSteppersSizeRequested += (s, e) => events.Add("stepper " + e.Size);

            service.AddWorkflow(workflow);
            service.StartWorkflow(workflow);
            Assert.Same(workflow, service.CurrentWorkflow);
            service.RequestPanelSize(RequestedWorkflowPanelSize.Full);
            service.RequestSteppersSize(RequestedWorkflowStepperSize.Large);
            service.EndWorkflow();

            // AddWorkflow registered the workflow once, and EndWorkflow removes it only as the
            // current workflow, not from the list.
            Assert.Single(service.GetWorkflows());
            Assert.Equal(1, workflow.Starts);
            Assert.Null(service.CurrentWorkflow);
            // Each size request raises its own event between started and ended, in the order the
            // requests were made.
            Assert.Equal(new[] { "started", "panel Full", "stepper Large", "ended" }, events);
        }

        [Fact]
        public void ViewersDrawEachTileThatHasAnImageAtItsBounds()
        {
            using (var temp = new TempFolder())
            {
                var manager = new ProjectManager(temp.Path);
                // Tiles are 2 wide and 1 high with 10% horizontal overlap, laid out from the
                // origin (5, 7).
                var tiles = new TileLayer { TileWidth = 2, TileHeight = 1, HorizontalOverlap = 0.1, Origin = new PointD(5, 7) };
                tiles.Tiles.Add(new Tile { Row = 0, Column = 1, ImagePath = "t.tif" });
                // This tile has no image, so it must not become a visible layer.
                tiles.Tiles.Add(new Tile { Row = 1, Column = 0 });
                manager.CreateProject("P").TileLayers.Add(tiles);

                var layer = Assert.Single(new LayersManagerService(new ProjectService(manager)).VisibleLayers);
                // The column 1 tile sits at X = 5 + 1 * 2 * (1 - 0.1) = 6.8; row 0 stays at the
                // origin's Y of 7; the size is the tile's 2 by 1.
                Assert.Equal(("t.tif", 6.8, 7.0, 2.0, 1.0), (layer.ImagePath, layer.Position.X, layer.Position.Y, layer.Size.Width, layer.Size.Height));
            }
        }
    }
}
