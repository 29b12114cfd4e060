/*
 * Modal new-project window that tells a close requested by its view model apart from any other
 * close. Once loaded, it registers with a data context that implements IViewAware, which can then
 * call CloseView. Any other close makes Window_Closed call CancelNewProject on the data context.
 */
using System;
using System.Windows;
using WpfTranslationLibrary;
using Maps.Plugins.Services;
using Maps.Plugins.ViewModels.Interfaces;
using Maps.UI.ViewModels;

namespace Maps
{
	/// <summary>
	/// Interaction logic for NewProjectWindow.xaml
	/// </summary>
    public partial class NewProjectWindow : TranslationModal, ICloseableView
    {
	    private bool isClosing;

        public NewProjectWindow()
        {
            Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
            Loaded += (s, e) =>
            {
                var vm = DataContext as IViewAware;
                if (vm != null)
                {
                    vm.RegisterCloseableView(this);
                }
            };
        }

        /// <summary>
        /// Stays true unless CloseView started the close, so closing the window any other way
        /// cancels the new project.
        /// </summary>
        private bool mustCancel = true;
        public void CloseView()
        {
            if (!isClosing)
            {
                mustCancel = false;
                Close();
            }
        }

        private void Window_Closed(object sender, EventArgs e)
	    {
		    try
		    {
			    // Set first so that a CloseView call made during the cancel does not close the
			    // window again.
			    isClosing = true;
			    
                if (mustCancel)
			    {
				    ((dynamic)DataContext).CancelNewProject();
			    }
		    }
		    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException ex)
			{
				// A data context without a callable CancelNewProject method throws this binder
				// exception, which is logged and not rethrown.
				Log.Error("Exception thrown while trying to close the new project window.", ex);
			}
		}
    }
}
