/*
 * Wraps a single z-stack state in an application state sequence and starts it, with no start data,
 * whenever the view model layer raises its static request to show the z-stack browser.
 */
using System;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Plugin.Interfaces.Services;
using Rendario.Applications.Perseus.ViewModels;
using System.Collections.Generic;

namespace Rendario.Applications.Perseus.MainWindow.ApplicationStates
{
  class ZStackSequence : ApplicationStateSequence
  {
    #region Constructors
    public ZStackSequence(IPerseusApplication application, MainWindowViewModel mainWindowViewModel)
    {
      // One state only, so a start request leads straight into the z-stack state.
      this.States = new List<IApplicationState>() 
      {         
        new ZStackAppState(application, mainWindowViewModel)
      };

      // Each constructed instance adds a handler to this static event.
      ViewModelBase.RequestShowZStackBrowser += new EventHandler(ViewModelBase_RequestShowZStackBrowser);
    }
    #endregion // Constructors

    #region Event Handlers
    /// <summary>
    /// Requests to show the zstack browser layout
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void ViewModelBase_RequestShowZStackBrowser(object sender, EventArgs e)
    {
      // The plain EventArgs carry nothing, so null is passed as start data.
      this.RequestStart(null);
    }
    #endregion // Event Handlers
  }
}
