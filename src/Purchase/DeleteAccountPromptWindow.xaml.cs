/*
 * Asks the user to confirm account deletion and keeps the delete button disabled through a
 * one-second countdown. The opener reads ConfirmedDeleteAccount after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Tallenia.Purchase
{
    /// <summary>
    /// Interaction logic for DeleteAccountPromptWindow.xaml
    /// </summary>
    public partial class DeleteAccountPromptWindow : Window
    {
        public bool ConfirmedDeleteAccount { get; set; }

        DispatcherTimer _timer;
        TimeSpan _time;

        public DeleteAccountPromptWindow()
        {
            InitializeComponent();

            _time = TimeSpan.FromSeconds(20);

            ConfirmedDeleteAccount = false;
            deleteButton.IsEnabled = false;
            // Each tick shows the remaining seconds and then subtracts one, so the ticks show 20
            // down to 0. On the 21st tick, about 21 seconds in, the timer stops, the button is
            // enabled and the countdown is hidden.
            _timer = new DispatcherTimer(new TimeSpan(0,0,1), DispatcherPriority.Normal, delegate
            {
                tbTime.Text = ((int)_time.TotalSeconds).ToString() ?? "";
                if (_time == TimeSpan.Zero) 
                {
                    _timer.Stop();
                    deleteButton.IsEnabled = true;
                    tbTime.Visibility = Visibility.Hidden;
                }
                _time = _time.Add(TimeSpan.FromSeconds(-1));
            }, Application.Current.Dispatcher);
            _timer.Start();
        }

        private void deleteButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing the dialog any other way leaves ConfirmedDeleteAccount false.
            ConfirmedDeleteAccount = true;
            this.Close();
        }
    }
}
