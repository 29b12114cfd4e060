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
  class FineAlignmentSequence : ApplicationStateSequence
  {
    #region Constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    public FineAlignmentSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
    {
      // Only the fine alignment state runs here, so a fine alignment request skips the global
      // pass.
      this.States = new List<IApplicationState>() 
      { 
        new FineAlignmentAppState(application, mainWindowViewModel)
      };

      // The handler is attached to a static event and never detached; a second instance would
      // respond to the same request twice.
      ViewModelBase.RequestFineAlignment += new EventHandler<GlobalAlignmentEventArgs>(ViewModelBase_RequestFineAlignment);
    }
    #endregion // Constructors

    #region Event Handlers
    /// <summary>
    /// Perform fine alignment
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ViewModelBase_RequestFineAlignment(object sender, GlobalAlignmentEventArgs e)
    {
      // The data is built exactly as in the global sequence, so both sequences can share the same
      // event arguments type.
      this.RequestStart(new AlignmentData(
                e.Layers,
                e.Points,
                e.NumAlignmentPoints,
                e.SetProjectAlignStatus));
    }
    #endregion // Event Handlers
  }
}
