/*
 * Shows a modal message box driven by a MessageBoxViewModel and returns the result the view model
 * holds once the dialog closes. Each Show overload fills the view model with the text, preset
 * buttons, any custom buttons, an icon and an optional image source, then creates, shows and
 * disposes the dialog. When the timeout is nonzero, a Windows Forms timer closes the dialog after
 * it elapses. One overload also passes a "don't show again" flag in and out through a ref
 * parameter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using WpfTranslationLibrary;
using Maps.Plugins.Services;
using Maps.UI.ViewModels;
using FormsTimer = System.Windows.Forms.Timer;
using Maps.Plugins.Interfaces.Services.DialogFactoryService.Dialogs;

namespace Maps
{
	/// <summary>
	/// Interaction logic for MessageBoxDialog.xaml
	/// </summary>
	public partial class MessageBoxDialog : TranslationModal, IDisposable
	{
		/// <summary>
		/// Started only by the private ShowDialog overload when the timeout is nonzero; disposed
		/// through Dispose(true).
		/// </summary>
		readonly FormsTimer timer = new FormsTimer();
		
		/// <summary>
		/// Stops a second Dispose from disposing the timer again.
		/// </summary>
		private bool disposedValue;

		public MessageBoxDialog()
		{
			// Set before InitializeComponent; the Show overloads without the not-again flag later
			// force Topmost to true anyway.
			Topmost = ViewModelBase.UseTopMostDialogs;
			InitializeComponent();
			timer.Tick += timer_Tick;
		}

		/// <summary>
		/// One-shot: the timer stops itself and closes the dialog once the timeout has passed.
		/// </summary>
		void timer_Tick(object sender, EventArgs e)
		{
			timer.Stop();
			Close();
		}

		/// <summary>
		/// Closes the dialog when the embedded view reports it is done; the caller then reads the
		/// chosen result from the view model.
		/// </summary>
		private void MessageBoxView_ViewDone(object sender, EventArgs e)
		{
			Close();
		}

		public static MessageDialog.Result Show(Window owner, String message, string caption, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon image, 
            IList<MessageBoxViewButton> customMessageButtons = null)
		{
			// TimeSpan.Zero means no timeout and null means no custom image.
			return Show(owner, message, caption, buttons, image, null, TimeSpan.Zero, customMessageButtons);
		}

        public static MessageDialog.Result Show(Window owner, String message, string caption, MessageDialog.ButtonPreset buttons, MessageDialog.DialogIcon image, 
            string customImageSource, TimeSpan timeSpan,
            IList<MessageBoxViewButton> customMessageButtons = null)
        {
            var viewModel = new MessageBoxViewModel
            {
                Text = message,
                Buttons = buttons
            };

            // A null list adds no custom buttons; the others are added in list order.
            if(customMessageButtons != null)
            {
                foreach(var customButton in customMessageButtons)
                {
                    viewModel.AddCustomButton(customButton);
                }
            }
            
            viewModel.Image = image;
            viewModel.CustomImageSource = customImageSource;

            using (MessageBoxDialog msg = new MessageBoxDialog() 
            { 
                DataContext = viewModel, 
                Owner = owner, 
                Title = caption
            })
            {
                // This overload forces the dialog on top and activates it; the overload with the
                // not-again flag does neither.
                msg.Topmost = true;
                msg.Activate();
                msg.ShowDialog(timeSpan);
                // Read after ShowDialog returns, whether the dialog closed by a button, a view
                // signal or the timer.
                return viewModel.DialogResult;
            }
        }

        public static MessageDialog.Result Show(Window owner, String message, string caption, MessageDialog.ButtonPreset buttons, 
            MessageDialog.DialogIcon image, string customImageSource, TimeSpan timeSpan, bool showNotAgain, ref bool notAgain,
            IList<MessageBoxViewButton> customMessageButtons = null)
        {
            var viewModel = new MessageBoxViewModel
            {
                Text = message,
                Buttons = buttons
            };

            if(customMessageButtons != null)
            {
                foreach(var customButton in customMessageButtons)
                {
                    viewModel.AddCustomButton(customButton);
                }
            }

            viewModel.Image = image;
            viewModel.CustomImageSource = customImageSource;
            viewModel.ShowNotAgain = showNotAgain;
            viewModel.NotAgain = notAgain;

            using (MessageBoxDialog msg = new MessageBoxDialog()
            {
                DataContext = viewModel,
                Owner = owner,
                Title = caption
            })
            {
                msg.ShowDialog(timeSpan);
                // Copies the checkbox state back to the caller's variable, including when the
                // timer closed the dialog.
                notAgain = viewModel.NotAgain;
                return viewModel.DialogResult;
            }
        }

        private void ShowDialog(TimeSpan timeSpan)
        {
            TimeSpan noTimeOut = TimeSpan.Zero;

            // For example, 3 seconds gives an interval of 3000 ms, with any fraction of a
            // millisecond cut off. TimeSpan.Zero starts no timer, so the dialog waits for the
            // user.
            if (!noTimeOut.Equals(timeSpan))
            {
                timer.Interval = (int)timeSpan.TotalMilliseconds;
                timer.Start();
            }
            // Blocks until the dialog closes; a timer tick closes it from within this call.
            ShowDialog();
        }
        
        /// <summary>
        /// In the code shown, only the public Dispose calls this, and always with true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    timer?.Dispose();
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
