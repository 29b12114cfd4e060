/*
 * Drives ProjectManager through creating, saving, opening and importing projects in throwaway
 * folders. The manager keeps one CurrentProject, which each create, open or successful import
 * replaces, and it raises ProjectLoadEnd, which the first test counts. Saved projects are reopened
 * as new objects to check that the name, channel names, holder centre, layer colour and group
 * survive the round trip. Folders without a project must be refused and must leave the current
 * project unchanged.
 */
using System;
using System.IO;
using System.Linq;
using Rendario.Applications.Perseus.Project;
using Rendario.Types;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class ProjectTests
    {
        [Fact]
        public void CreatedProjectIsCurrentAndOpensWithItsLayers()
        {
            using (var temp = new TempFolder())
            {
                var manager = new ProjectManager(temp.Combine("root"));
                var loaded = 0;
                manager.ProjectLoadEnd += (s, e) => loaded++;

                var created = manager.CreateProject("Sample");
                created.TileLayers.Add(new TileLayer { DisplayName = "Tiles", ChannelDefinitions = { new ChannelDef { Name = "DAPI" } } });
                created.Save();
                Assert.Same(created, manager.CurrentProject);

                var opened = manager.OpenProject(temp.Combine("root", "Sample"));
                Assert.NotSame(created, opened);
                Assert.Same(opened, manager.CurrentProject);
                Assert.Equal("Sample", opened.Name);
                Assert.Equal("DAPI", opened.TileLayers[0].ChannelDefinitions[0].Name);
                // The test expects one ProjectLoadEnd from creating and one from opening.
                Assert.Equal(2, loaded);
                // A second project with the same name under the same root is expected to be
                // refused.
                Assert.Throws<InvalidOperationException>(() => manager.CreateProject("Sample"));
            }
        }

        [Fact]
        public void ReopenedProjectKeepsHolderCenterAndLayerColorAndGroup()
        {
            using (var temp = new TempFolder())
            {
                var manager = new ProjectManager(temp.Path);
                var project = manager.CreateProject("Held");
                project.HolderCenter = new PointD(1e-3, -2e-3);
                project.ImageLayers.Add(new ImageLayer { DisplayName = "Overview", Color = "#FFFF0000", Group = "Stubs" });
                project.TileLayers.Add(new TileLayer { DisplayName = "Tiles", Color = "#FF00FF00", Group = "Stubs" });
                project.Save();

                var opened = manager.OpenProject(project.FolderPath);
                Assert.Equal(-2e-3, opened.HolderCenter.Value.Y);
                // The expected order puts the tile layer ahead of the image layer, although the
                // image layer was added first.
                Assert.Equal(new[] { "#FF00FF00 Stubs", "#FFFF0000 Stubs" }, opened.Layers.Select(l => l.Color + " " + l.Group));
            }
        }

        [Fact]
        public void ImportCopiesTheFolderIntoTheRootAndOpensTheCopy()
        {
            using (var temp = new TempFolder())
            {
                // The source project lives under a different root, so the import below has to copy
                // its folder across rather than open it in place.
                var source = new ProjectManager(temp.Combine("elsewhere")).CreateProject("Imported");
                File.WriteAllText(Path.Combine(source.FolderPath, "image.tif"), "data");
                var manager = new ProjectManager(temp.Combine("root"));

                var first = manager.ImportProject(source.FolderPath);
                var second = manager.ImportProject(source.FolderPath);

                Assert.Equal(temp.Combine("root", "Imported"), first.FolderPath);
                Assert.True(File.Exists(Path.Combine(first.FolderPath, "image.tif")));
                // Importing the same source again is expected to pick a free name by appending a
                // counter, instead of overwriting the first copy.
                Assert.Equal(temp.Combine("root", "Imported (2)"), second.FolderPath);
                Assert.Same(second, manager.CurrentProject);
            }
        }

        [Fact]
        public void OpeningOrImportingAFolderWithoutProjectFails()
        {
            using (var temp = new TempFolder())
            {
                var manager = new ProjectManager(temp.Combine("root"));
                // temp.Path has no project of its own, so both opening and importing it are
                // expected to throw.
                var error = Assert.Throws<InvalidOperationException>(() => manager.OpenProject(temp.Path));
                Assert.Contains("holds no project", error.Message);
                Assert.Throws<InvalidOperationException>(() => manager.ImportProject(temp.Path));
                Assert.Null(manager.CurrentProject);
            }
        }
    }
}
