using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Common;

namespace Rendario.Applications.Perseus.Plugin.Interfaces
{
    /// <summary>A plug-in, created by the plug-in container from an assembly in the Plugins folder.</summary>
    public interface IPlugin
    {
        string Name { get; }
        bool Active { get; }

        /// <summary>The state the application rests in while this plug-in is active, or null.</summary>
        IApplicationState DefaultState { get; }

        /// <summary>The plug-in's UI elements; the containers pick them by marker interface.</summary>
        IEnumerable<object> Controls { get; }

        IEnumerable<object> MenuItems { get; }
    }

    /// <summary>Perseus' menu plug-in container, handed to the menu processor.</summary>
    public interface IMenuPluginContainer
    {
    }
}

namespace Rendario.Applications.Perseus.Plugin.Interfaces.Services
{
    /// <summary>Data handed from state to state of one run of a sequence.</summary>
    public interface IApplicationData
    {
    }

    public class ApplicationDataEventArgs : EventArgs
    {
        public ApplicationDataEventArgs(IApplicationData data)
        {
            Data = data;
        }

        public IApplicationData Data { get; }
    }

    public interface IApplicationState
    {
        void OnBegin(IApplicationData data, bool hasPrev, bool hasNext, bool isUndo);

        void OnFinish(bool isUndo);

        event EventHandler Next;
        event EventHandler Prev;
        event EventHandler Cancel;
    }

    public interface IApplicationStateSequence
    {
        IList<IApplicationState> States { get; }

        event EventHandler<ApplicationDataEventArgs> WantsToStart;
    }
}

namespace Rendario.Applications.Perseus.Plugin.Services
{
    /// <summary>
    /// The application-state machine. The default state rests between sequences; a sequence that
    /// wants to start replaces the current state and runs its states in order with one data object.
    /// Next on the last state or Cancel returns to the default state, Prev on the first state leaves
    /// the sequence, Prev elsewhere re-enters the previous state as an undo.
    /// </summary>
    public class ApplicationService
    {
        private IApplicationState defaultState;
        private IApplicationStateSequence sequence;
        private IApplicationData data;
        private int index;

        /// <summary>Raised when a state is entered, before its OnBegin, so the program switches its layouts.</summary>
        public event EventHandler<EventArgs<IApplicationState>> StateEntered;

        public IApplicationState CurrentState { get; private set; }

        public IApplicationState DefaultState
        {
            get { return defaultState; }
            set
            {
                var resting = sequence == null;
                defaultState = value;
                if (resting)
                {
                    Leave(false);
                    Enter(value, null, false, false, false);
                }
            }
        }

        public void AddStateSequence(IApplicationStateSequence stateSequence)
        {
            stateSequence.WantsToStart += (s, e) => Start(stateSequence, e.Data);
        }

        private void Start(IApplicationStateSequence stateSequence, IApplicationData applicationData)
        {
            Leave(false);
            sequence = stateSequence;
            data = applicationData;
            index = 0;
            EnterCurrent(false);
        }

        private void EnterCurrent(bool isUndo)
        {
            Enter(sequence.States[index], data, index > 0, index < sequence.States.Count - 1, isUndo);
        }

        private void Enter(IApplicationState state, IApplicationData stateData, bool hasPrev, bool hasNext, bool isUndo)
        {
            CurrentState = state;
            if (state == null)
            {
                return;
            }

            state.Next += State_Next;
            state.Prev += State_Prev;
            state.Cancel += State_Cancel;
            StateEntered?.Invoke(this, new EventArgs<IApplicationState>(state));
            state.OnBegin(stateData, hasPrev, hasNext, isUndo);
        }

        private void Leave(bool isUndo)
        {
            var state = CurrentState;
            CurrentState = null;
            if (state == null)
            {
                return;
            }

            state.Next -= State_Next;
            state.Prev -= State_Prev;
            state.Cancel -= State_Cancel;
            state.OnFinish(isUndo);
        }

        private void ReturnToDefault(bool isUndo)
        {
            Leave(isUndo);
            sequence = null;
            data = null;
            Enter(defaultState, null, false, false, false);
        }

        private void State_Next(object sender, EventArgs e)
        {
            if (sender != CurrentState || sequence == null)
            {
                return;
            }

            if (index >= sequence.States.Count - 1)
            {
                ReturnToDefault(false);
                return;
            }

            Leave(false);
            index++;
            EnterCurrent(false);
        }

        private void State_Prev(object sender, EventArgs e)
        {
            if (sender != CurrentState || sequence == null)
            {
                return;
            }

            if (index == 0)
            {
                ReturnToDefault(true);
                return;
            }

            Leave(true);
            index--;
            EnterCurrent(true);
        }

        private void State_Cancel(object sender, EventArgs e)
        {
            if (sender == CurrentState && sequence != null)
            {
                ReturnToDefault(false);
            }
        }
    }
}
