using System;
using System.Collections.Generic;
using System.IO;
using Rendario.Applications.Perseus.App;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.Plugin.Services;
using Xunit;

namespace Maps.Tests.Rendario
{
    public class ApplicationServiceTests
    {
        private class Data : IApplicationData
        {
        }

        /// <summary>
        /// Logs each begin with p, n or undo for hasPrev, hasNext and isUndo, and each finish with
        /// undo, so the tests can check both flags and order.
        /// </summary>
        private class State : IApplicationState
        {
            private readonly string name;
            private readonly List<string> log;

            public State(string name, List<string> log)
            {
                this.name = name;
                this.log = log;
            }

            public IApplicationData LastData { get; private set; }
            public event EventHandler Next;
            public event EventHandler Prev;
            public event EventHandler Cancel;

            public void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo)
            {
                LastData = data;
                log.Add("begin " + name + (hasPrev ? " p" : "") + (hasNext ? " n" : "") + (isUndo ? " undo" : ""));
            }

            public void OnFinish(bool isUndo) => log.Add("finish " + name + (isUndo ? " undo" : ""));

            public void RaiseNext() => Next?.Invoke(this, EventArgs.Empty);
            public void RaisePrev() => Prev?.Invoke(this, EventArgs.Empty);
            public void RaiseCancel() => Cancel?.Invoke(this, EventArgs.Empty);
        }

        private class Sequence : IApplicationStateSequence
        {
            public IList<IApplicationState> States { get; set; }
            public event EventHandler<ApplicationDataEventArgs> WantsToStart;
            public void Start(IApplicationData data) => WantsToStart?.Invoke(this, new ApplicationDataEventArgs(data));
        }

        private readonly List<string> log = new List<string>();
        private readonly ApplicationService service = new ApplicationService();
        private readonly State home, first, second;
        private readonly Sequence sequence;

        public ApplicationServiceTests()
        {
            home = new State("home", log);
            first = new State("a", log);
            second = new State("b", log);
            sequence = new Sequence { States = new List<IApplicationState> { first, second } };
            service.StateEntered += (s, e) => log.Add("entered " + (e.Data == home ? "home" : e.Data == first ? "a" : "b"));
            service.DefaultState = home;
            service.AddStateSequence(sequence);
            // The default state has already begun by now (the first test expects finish home
            // first), so each test starts from an empty log.
            log.Clear();
        }

        [Fact]
        public void NextRunsTheSequenceWithOneDataObjectBackToDefault()
        {
            var data = new Data();
            sequence.Start(data);
            first.RaiseNext();
            second.RaiseNext();

            // Each change finishes the old state, raises StateEntered, then begins the new one.
            // The first state has only a next, the last only a previous, and the default neither.
            Assert.Equal(new[] { "finish home", "entered a", "begin a n", "finish a", "entered b", "begin b p", "finish b", "entered home", "begin home" }, log);
            // The one data object given to Start reaches every state of the sequence.
            Assert.Same(data, first.LastData);
            Assert.Same(data, second.LastData);
            Assert.Same(home, service.CurrentState);
        }

        [Fact]
        public void PrevReentersThePreviousStateAsUndoAndLeavesFromTheFirst()
        {
            sequence.Start(new Data());
            first.RaiseNext();
            log.Clear();

            second.RaisePrev();
            // Going back finishes b and begins a again, both with isUndo; a still has no previous
            // state.
            Assert.Equal(new[] { "finish b undo", "entered a", "begin a n undo" }, log);
            // Prev from the first state leaves the sequence for the default state.
            first.RaisePrev();
            Assert.Same(home, service.CurrentState);
        }

        [Fact]
        public void CancelReturnsToDefaultAndStaleEventsAreIgnored()
        {
            sequence.Start(new Data());
            first.RaiseNext();
            second.RaiseCancel();
            Assert.Same(home, service.CurrentState);

            log.Clear();
            // b is no longer current and the default state belongs to no sequence, so neither
            // event may finish or begin anything.
            second.RaiseNext();
            home.RaiseNext();
            Assert.Empty(log);
        }
    }

    public class PluginContainerTests
    {
        /// <summary>
        /// Public, with a constructor taking the application, which the container passes in; it is
        /// looked up by its Name.
        /// </summary>
        public class ProbePlugin : IPlugin
        {
            public ProbePlugin(IPerseusApplication application) => Application = application;

            public IPerseusApplication Application { get; }
            public string Name => "Probe";
            public bool Active => true;
            public IApplicationState DefaultState => null;
            public IEnumerable<object> Controls => null;
            public IEnumerable<object> MenuItems => null;
        }

        [Fact]
        public void PluginsAreCreatedWithTheApplicationAndUnloadableFilesSkipped()
        {
            // The test's own folder holds this assembly and its probe plug-in among other assemblies.
            var application = new PerseusApplication(new ServiceContainer(), false);
            var plugin = (ProbePlugin)new PluginContainer(AppContext.BaseDirectory, application).Plugins["Probe"];
            Assert.Same(application, plugin.Application);

            using (var temp = new TempFolder())
            {
                // A folder that does not exist gives an empty set rather than an exception.
                Assert.Empty(new PluginContainer(temp.Combine("missing"), application).Plugins);
                File.WriteAllText(temp.Combine("broken.dll"), "not an assembly");
                // A .dll file that is not an assembly is skipped without throwing.
                Assert.Empty(new PluginContainer(temp.Path, application).Plugins);
            }
        }
    }
}
