/*
 * Wraps a single holder alignment state in an application state sequence and starts it, with no
 * start data, whenever the view model layer raises its static show-holder-alignment event.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
  class HolderAlignmentSequence : ApplicationStateSequence
  {
    #region Constructors
    public HolderAlignmentSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
    {
      // A one-element list, so starting this sequence enters the holder alignment state and no
      // other.
      this.States = new List<IApplicationState>()
      {
        new HolderAlignmentAppState(application, mainWindowViewModel)
      };

      // Subscribing to a static event links this instance to that event's subscriber list, and
      // each constructed instance adds its own handler.
      ViewModelBase.ShowHolderAlignment += new EventHandler(ViewModelBase_ShowHolderAlignment);
    }
    #endregion // Constructors

    #region Event Handlers
    /// <summary>
    /// Handle request to show the holder alignment
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ViewModelBase_ShowHolderAlignment(object sender, EventArgs e)
    {
      // Null is the start data because this workflow takes nothing from the plain EventArgs it
      // receives.
      this.RequestStart(null);
    }
    #endregion // Event Handlers
  }
}
