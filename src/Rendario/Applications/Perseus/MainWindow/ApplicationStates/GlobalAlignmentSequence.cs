using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
  /// <summary>
  /// Sequence of application states that are part of the alignment workflow
  /// </summary>
  class GlobalAlignmentSequence : ApplicationStateSequence
  {
    #region Constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    public GlobalAlignmentSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
    {
      // The global alignment state runs first and the fine alignment state after it, so one
      // request covers both passes in that order.
      this.States = new List<IApplicationState>() 
      { 
        new GlobalAlignmentAppState(application, mainWindowViewModel),
        new FineAlignmentAppState(application, mainWindowViewModel)
      };

      // The handler is attached to a static event and never detached, so this sequence stays
      // reachable for the life of the application and each new instance adds another handler.
      ViewModelBase.RequestGlobalAlignment += new EventHandler<GlobalAlignmentEventArgs>(ViewModelBase_RequestGlobalAlignment);
    }
    #endregion // Constructors

    #region Event Handlers
    /// <summary>
    /// Method called to perform global alignment
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ViewModelBase_RequestGlobalAlignment(object sender, GlobalAlignmentEventArgs e)
    {
      // Each request passes a new AlignmentData carrying the event's layers, points, point count
      // and status callback into the first state.
      this.RequestStart(new AlignmentData(
                e.Layers,
                e.Points,
                e.NumAlignmentPoints,
                e.SetProjectAlignStatus));
    }
    #endregion // Event Handlers
  }
}
