using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
  /// <summary>
  /// Sequence of application states that are part of the manual custom alignment workflow
  /// </summary>
  class ManualStitchAlignmentSequence : ApplicationStateSequence
  {
    #region Constructors
    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="application"></param>
    /// <param name="mainWindowViewModel"></param>
    public ManualStitchAlignmentSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
    {
      // The pre-stitch state runs before the manual stitch state, which receives the data after
      // the first state has run.
      this.States = new List<IApplicationState>() 
      {         
        new PreManualStitchAlignmentAppState(application, mainWindowViewModel),
        new ManualStitchAlignmentAppState(application, mainWindowViewModel)
      };

      // This static subscription ties the sequence's lifetime to the application.
      ViewModelBase.RequestAlignTiles += new EventHandler<AlignTilesEventArgs>(ViewModelBase_RequestAlignTiles);
    }
    #endregion // Constructors

    #region Event Handlers
    /// <summary>
    /// Handle request to run the manual stitch alignment
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ViewModelBase_RequestAlignTiles(object sender, AlignTilesEventArgs e)
    {
      // The plane index is passed together with the flag for using all planes, so the states
      // decide which of the two applies.
      this.RequestStart(new ManualStitchAlignmentData(e.TileLayer, e.Selection, e.PlaneIndex, e.UseAllPlanes));
    }
    #endregion // Event Handlers
  }
}
