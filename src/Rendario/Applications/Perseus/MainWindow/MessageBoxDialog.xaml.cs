using System;
using System.Collections.Generic;
using System.Windows;
using Rendario.Applications.Perseus.ViewModels;

namespace Rendario.Applications.Perseus.MainWindow
{
    /// <summary>
    /// Interaction logic for MessageBoxDialog.xaml
    /// </summary>
    public partial class MessageBoxDialog
    {
        #region Member Variables
        /// <summary>
        /// A Forms timer ticks on the UI thread, so its handler can call Close directly.
        /// </summary>
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        #endregion

        #region Constructors
        public MessageBoxDialog()
        {
            this.Topmost = ViewModelBase.UseTopMostDialogs;
            InitializeComponent();
            timer.Tick += timer_Tick;
            Closed += (o, e) => timer.Dispose();
        }
        #endregion

        #region Event Handlers
        /// <summary>
        /// Closing the dialog ends the modal ShowDialog loop, so Show returns viewModel.Result as it
        /// stood when the timer fired.
        /// </summary>
        private void timer_Tick(object sender, EventArgs e)
        {
            timer.Stop();
            Close();
        }

        private void MessageBoxView_ViewDone(object sender, EventArgs e)
        {
            Close();
        }
        #endregion

        /// <summary>
        /// Shows the box with no timeout. It stays open until the user finishes the view.
        /// </summary>
        public static ShowMessageResult Show(Window owner, string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, IList<MessageBoxViewButton> customMessageButtons = null)
        {
            return Show(owner, message, caption, buttons, image, null, TimeSpan.Zero, customMessageButtons);
        }
        
        /// <summary>
        /// A zero timeSpan leaves the box open until the user closes it. Any other timeSpan closes
        /// it once that time has passed.
        /// </summary>
        public static ShowMessageResult Show(Window owner, string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, TimeSpan timeSpan, IList<MessageBoxViewButton> customMessageButtons = null)
        {
            var viewModel = new MessageBoxViewModel();
            viewModel.Text = message;
            viewModel.Buttons = buttons;

            if (customMessageButtons != null)
            {
                foreach (var customMessageButton in customMessageButtons)
                {
                    viewModel.AddCustomButton(customMessageButton);
                }
            }

            viewModel.Image = image;
            viewModel.CustomImageSource = customImageSource;

            var dialog = new MessageBoxDialog {DataContext = viewModel, Owner=owner, Title = caption};
            dialog.ShowDialog(timeSpan);
            return viewModel.Result;
        }

        /// <summary>
        /// notAgain is passed in as the checkbox's starting state. When the dialog returns, it is
        /// written back with the user's choice.
        /// </summary>
        public static ShowMessageResult Show(Window owner, string message, string caption, ShowMessageButtons buttons, ShowMessageImage image, string customImageSource, TimeSpan timeSpan, bool showNotAgain, ref bool notAgain, IList<MessageBoxViewButton> customMessageButtons = null)
        {
            var viewModel = new MessageBoxViewModel();
            viewModel.Text = message;
            viewModel.Buttons = buttons;

            if (customMessageButtons != null)
            {
                foreach (var customMessageButton in customMessageButtons)
                {
                    viewModel.AddCustomButton(customMessageButton);
                }
            }

            viewModel.Image = image;
            viewModel.CustomImageSource = customImageSource;

            viewModel.ShowNotAgain = showNotAgain;
            viewModel.NotAgain = notAgain;

            var dialog = new MessageBoxDialog { DataContext = viewModel, Owner = owner, Title = caption};
            dialog.ShowDialog(timeSpan);
            notAgain = viewModel.NotAgain;
            return viewModel.Result;
        }

        /// <summary>
        /// Shows the dialog for a given time then closes
        /// </summary>
        /// <param name="timeSpan"></param>
        private void ShowDialog(TimeSpan timeSpan)
        {
            // The interval is truncated to whole milliseconds. For example, 2.5009 s becomes 2500
            // ms.
            if (!TimeSpan.Zero.Equals(timeSpan))
            {
                timer.Interval = (int) timeSpan.TotalMilliseconds;
                timer.Start();
            }

            // This call blocks until the dialog is closed, by the user or by the timer.
            ShowDialog();
        }
    }
}
