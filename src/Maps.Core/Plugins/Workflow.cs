/*
 * WorkflowService keeps the workflows that have been offered and the single one that is running.
 * Starting a workflow first ends the running one, then sets CurrentWorkflow and raises
 * WorkflowStarted, and only then calls the workflow's Start. As a result, listeners of either
 * event already see the new state. Panel and stepper size requests are only relayed as events and
 * are not stored.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Workflow;

namespace Maps.Plugins.Interfaces.Workflow
{
    public enum RequestedWorkflowPanelSize
    {
        InitialState,
        Expanded,
        Full
    }

    public enum RequestedWorkflowStepperSize
    {
        InitialState,
        Minimal,
        Large
    }

    public class ChangeWorkflowPanelSizeEventArgs : EventArgs
    {
        public ChangeWorkflowPanelSizeEventArgs(RequestedWorkflowPanelSize size)
        {
            Size = size;
        }

        public RequestedWorkflowPanelSize Size { get; }
    }

    public class ChangeSteppersSizeEventArgs : EventArgs
    {
        public ChangeSteppersSizeEventArgs(RequestedWorkflowStepperSize size)
        {
            Size = size;
        }

        public RequestedWorkflowStepperSize Size { get; }
    }

    /// <summary>
    /// A workflow exposes its steps, and PropertyChanged for CurrentStep tells listeners which step
    /// is active.
    /// </summary>
    public interface IWorkflowStep
    {
        string Name { get; }
    }

    /// <summary>
    /// A guided sequence of steps; raises PropertyChanged for CurrentStep as it advances.
    /// </summary>
    public interface IWorkflow : INotifyPropertyChanged
    {
        string Name { get; }

        IList<IWorkflowStep> Steps { get; }

        IWorkflowStep CurrentStep { get; }

        void Start();
    }

    public interface IWorkflowFactory
    {
        IEnumerable<IWorkflow> GetWorkflows();
    }

    public interface IWorkflowService
    {
        event EventHandler WorkflowStarted;

        event EventHandler WorkflowEnded;

        event EventHandler<ChangeWorkflowPanelSizeEventArgs> ChangePanelSizeRequested;

        event EventHandler<ChangeSteppersSizeEventArgs> ChangeSteppersSizeRequested;

        IWorkflow CurrentWorkflow { get; }

        void AddWorkflow(IWorkflow workflow);

        IReadOnlyCollection<IWorkflow> GetWorkflows();

        void StartWorkflow(IWorkflow workflow);

        void EndWorkflow();

        void RequestPanelSize(RequestedWorkflowPanelSize size);

        void RequestSteppersSize(RequestedWorkflowStepperSize size);
    }
}

namespace Maps.Plugins.Services
{
    /// <summary>
    /// Holds the workflows Maps and its plug-ins offer and the one that runs.
    /// </summary>
    public class WorkflowService : IWorkflowService
    {
        /// <summary>
        /// Workflows are kept in the order they were added.
        /// </summary>
        private readonly List<IWorkflow> workflows = new List<IWorkflow>();

        public event EventHandler WorkflowStarted;

        public event EventHandler WorkflowEnded;

        public event EventHandler<ChangeWorkflowPanelSizeEventArgs> ChangePanelSizeRequested;

        public event EventHandler<ChangeSteppersSizeEventArgs> ChangeSteppersSizeRequested;

        public IWorkflow CurrentWorkflow { get; private set; }

        public void AddWorkflow(IWorkflow workflow)
        {
            // There is no check for null or duplicates, so adding the same workflow twice lists it
            // twice.
            workflows.Add(workflow);
        }

        public IReadOnlyCollection<IWorkflow> GetWorkflows()
        {
            // The read-only wrapper shows the live list, so workflows added later also appear
            // through a collection returned earlier.
            return new ReadOnlyCollection<IWorkflow>(workflows);
        }

        /// <summary>
        /// Ends a running workflow first, then starts this one.
        /// </summary>
        public void StartWorkflow(IWorkflow workflow)
        {
            // With A running, StartWorkflow(B) clears CurrentWorkflow, raises WorkflowEnded, sets
            // B, raises WorkflowStarted, then calls B.Start(). Passing A again ends and restarts
            // A.
            EndWorkflow();
            CurrentWorkflow = workflow;
            WorkflowStarted?.Invoke(this, EventArgs.Empty);
            // workflow must not be null; Start is called on it after the started event has gone
            // out.
            workflow.Start();
        }

        public void EndWorkflow()
        {
            // Ending with nothing running raises nothing. Ending only clears the reference;
            // nothing is called on the workflow itself.
            if (CurrentWorkflow != null)
            {
                CurrentWorkflow = null;
                WorkflowEnded?.Invoke(this, EventArgs.Empty);
            }
        }

        public void RequestPanelSize(RequestedWorkflowPanelSize size)
        {
            // No state is kept; if nobody is subscribed, the request is simply lost.
            ChangePanelSizeRequested?.Invoke(this, new ChangeWorkflowPanelSizeEventArgs(size));
        }

        public void RequestSteppersSize(RequestedWorkflowStepperSize size)
        {
            ChangeSteppersSizeRequested?.Invoke(this, new ChangeSteppersSizeEventArgs(size));
        }
    }
}
