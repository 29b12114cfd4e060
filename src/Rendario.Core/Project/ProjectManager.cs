/*
 * Keeps projects on disk, each a folder holding one project file, and tracks which project is
 * open. ProjectLocations finds a folder's project file. PerseusProject writes its layers to that
 * file as XML and gets its folder only from Load or Create. ProjectManager checks names, picks
 * folders under its projects root and copies imported folders there. Each successful create, open
 * or import goes through SetCurrent, which stores the project and then raises ProjectLoadEnd, so a
 * call that throws leaves the current project as it was.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Rendario.Applications.Perseus.Common.Project;
using Rendario.Common;
using Rendario.Types;

namespace Rendario.Applications.Perseus.Common.Project
{
    /// <summary>Where projects live: a project is a folder holding one project file.</summary>
    public static class ProjectLocations
    {
        public const string ProjectFileExtension = ".rproj";

        /// <summary>
        /// The folder under My Documents is named by AppDataFolder.Company, and nothing here
        /// creates it.
        /// </summary>
        public static string DefaultProjectsRoot => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), AppDataFolder.Company, "Projects");

        /// <summary>The project file in the folder, or null when the folder holds none.</summary>
        public static string FindProjectFile(string folder)
        {
            // A missing folder gives null instead of the exception GetFiles would throw. With
            // several project files, the first in sorted order wins, so the same file is picked
            // each time.
            return Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*" + ProjectFileExtension).OrderBy(f => f).FirstOrDefault()
                : null;
        }

        public static bool IsProjectFolder(string folder) => FindProjectFile(folder) != null;
    }
}

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>A project: its layers, kept in the project file of its folder.</summary>
    public class PerseusProject
    {
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(PerseusProject));

        public string Name { get; set; }
        public DateTime Created { get; set; }
        public List<TileLayer> TileLayers { get; set; } = new List<TileLayer>();
        public List<ImageLayer> ImageLayers { get; set; } = new List<ImageLayer>();

        /// <summary>The holder's center on the stage in metres, once holder alignment has located it.</summary>
        public PointD? HolderCenter { get; set; }

        /// <summary>
        /// This is not stored in the file, and only Load and Create set it. Save and FilePath
        /// therefore need a project obtained through one of them, because Path.Combine throws on a
        /// null folder.
        /// </summary>
        [XmlIgnore]
        public string FolderPath { get; private set; }

        /// <summary>
        /// The file name follows Name. Renaming the project and saving writes a second file beside
        /// the old one, and FindProjectFile may later pick either by sort order.
        /// </summary>
        [XmlIgnore]
        public string FilePath => Path.Combine(FolderPath, Name + ProjectLocations.ProjectFileExtension);

        [XmlIgnore]
        public IEnumerable<ILayer> Layers => TileLayers.Cast<ILayer>().Concat(ImageLayers);

        public void Save()
        {
            // File.Create replaces an existing file, so each save rewrites the whole project.
            using (var stream = File.Create(FilePath))
            {
                serializer.Serialize(stream, this);
            }
        }

        public static PerseusProject Load(string folder)
        {
            var file = ProjectLocations.FindProjectFile(folder);
            if (file == null)
            {
                throw NoProject(folder);
            }

            PerseusProject project;
            using (var stream = File.OpenRead(file))
            {
                project = (PerseusProject)serializer.Deserialize(stream);
            }

            // The stored Name is overwritten by the file's name, so a project file renamed on disk
            // still saves back to itself.
            project.FolderPath = Path.GetFullPath(folder);
            project.Name = Path.GetFileNameWithoutExtension(file);
            return project;
        }

        internal static Exception NoProject(string folder)
        {
            return new InvalidOperationException("The folder '" + folder + "' holds no project file (*" +
                ProjectLocations.ProjectFileExtension + ").");
        }

        internal static PerseusProject Create(string folder, string name)
        {
            var project = new PerseusProject { Name = name, Created = DateTime.Now, FolderPath = Path.GetFullPath(folder) };
            // CreateDirectory does nothing for an existing folder, so a folder without a project
            // file is reused with its contents.
            Directory.CreateDirectory(folder);
            project.Save();
            return project;
        }
    }

    public interface IProjectManager
    {
        string ProjectsRoot { get; }
        PerseusProject CurrentProject { get; }

        event EventHandler<EventArgs<PerseusProject>> ProjectLoadEnd;

        PerseusProject CreateProject(string name);
        PerseusProject CreateProject(string parentFolder, string name);
        PerseusProject OpenProject(string folder);
        PerseusProject ImportProject(string sourceFolder);
        void CloseProject();
    }

    /// <summary>Creates, opens and imports projects and holds the current one.</summary>
    public class ProjectManager : IProjectManager
    {
        public ProjectManager()
            : this(ProjectLocations.DefaultProjectsRoot)
        {
        }

        public ProjectManager(string projectsRoot)
        {
            ProjectsRoot = projectsRoot;
        }

        public string ProjectsRoot { get; }
        public PerseusProject CurrentProject { get; private set; }

        public event EventHandler<EventArgs<PerseusProject>> ProjectLoadEnd;

        public PerseusProject CreateProject(string name) => CreateProject(ProjectsRoot, name);

        /// <summary>Creates the folder parentFolder/name holding a new project file and opens it.</summary>
        public PerseusProject CreateProject(string parentFolder, string name)
        {
            // The name becomes both a folder name and a file name. Empty or whitespace-only names
            // are refused, and so are names with characters a file name cannot hold, such as
            // "a/b".
            if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("'" + name + "' is not a valid project name.", nameof(name));
            }

            var folder = Path.Combine(parentFolder, name);
            // Only a folder already holding a project file is refused; an existing empty or
            // unrelated folder is used as it is.
            if (ProjectLocations.IsProjectFolder(folder))
            {
                throw new InvalidOperationException("A project already exists in '" + folder + "'.");
            }

            return SetCurrent(PerseusProject.Create(folder, name));
        }

        public PerseusProject OpenProject(string folder)
        {
            return SetCurrent(PerseusProject.Load(folder));
        }

        /// <summary>Copies a project folder from elsewhere into the projects root (under a free name) and opens the copy.</summary>
        public PerseusProject ImportProject(string sourceFolder)
        {
            if (!ProjectLocations.IsProjectFolder(sourceFolder))
            {
                throw PerseusProject.NoProject(sourceFolder);
            }

            // Trailing separators are trimmed first because GetFileName of "D:\Scans\Run1\" is
            // empty. After trimming, the name is "Run1".
            var name = Path.GetFileName(Path.GetFullPath(sourceFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
            var target = Path.Combine(ProjectsRoot, name);
            // Any existing folder is skipped, whether or not it holds a project. With "Run1" and
            // "Run1 (2)" already in the root, the copy goes to "Run1 (3)".
            for (var i = 2; Directory.Exists(target); i++)
            {
                target = Path.Combine(ProjectsRoot, name + " (" + i + ")");
            }

            CopyFolder(sourceFolder, target);
            // The opened copy takes its Name from its project file, not from the new folder's
            // name.
            return OpenProject(target);
        }

        public void CloseProject()
        {
            // This clears the project without saving it and without raising ProjectLoadEnd.
            CurrentProject = null;
        }

        private PerseusProject SetCurrent(PerseusProject project)
        {
            // This is set before the event so that handlers read the new project from
            // CurrentProject.
            CurrentProject = project;
            ProjectLoadEnd?.Invoke(this, new EventArgs<PerseusProject>(project));
            return project;
        }

        private static void CopyFolder(string source, string target)
        {
            // Copies the files, then recurses into each subfolder, rebuilding the same tree under
            // target.
            Directory.CreateDirectory(target);
            foreach (var file in Directory.GetFiles(source))
            {
                File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
            }

            foreach (var folder in Directory.GetDirectories(source))
            {
                CopyFolder(folder, Path.Combine(target, Path.GetFileName(folder)));
            }
        }
    }
}
