/*
 * Shows a WPF dialog that asks for a password alone, or for a username and password, and returns
 * what was typed through public properties. The constructor sets the title, caption and focused
 * field, and hooks the Loaded and Closing handlers. On load, the window is brought to the
 * foreground and a 250 ms timer closes it once IsTaskAborting is set. OK copies both fields, sets
 * IsOKClicked and closes; any close stops the timer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using AutoMate.Plugins;
using AutoMate.Utilities.WinApi;
using AutoMate.Plugins.Runtime;

namespace AutoMate.Plugins.Advanced.Runtime.Dialogs
{
    /// <summary>
    /// Interaction logic for AuthenticateBox.xaml
    /// </summary>
    public partial class AuthenticateBox: Window
    {
        private System.Windows.Threading.DispatcherTimer mAbortTimer;
        public AuthenticateBox(bool showOnlyPassword)
        {
            InitializeComponent();
            if (showOnlyPassword)
            {
                this.Title = AutoMate.Resources.Plugins.Advanced.R.TitlePwd;
                setCaption(AutoMate.Resources.Plugins.Advanced.R.LabelPwd);
                this.usernameGrid.Visibility = System.Windows.Visibility.Collapsed;
                // Focus on the Password if Username is not available
                this.txtPassword.Focus();
            }
            else
            {
                this.Title = AutoMate.Resources.Plugins.Advanced.R.TitleUserPwd;
                setCaption(AutoMate.Resources.Plugins.Advanced.R.LabelUserPwd);
                this.txtUsername.Focus();
            }

            // The timer is only created here; its interval, Tick handler and start are set in the
            // Loaded handler, so polling begins once the window is shown.
            mAbortTimer = new System.Windows.Threading.DispatcherTimer();
            this.Loaded += new RoutedEventHandler(AuthenticateBox_Loaded);
            this.Closing += new System.ComponentModel.CancelEventHandler(AuthenticateBox_Closing);
        }

        public bool IsTaskAborting { get; set; }

        private void AuthenticateBox_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            mAbortTimer.Stop();
        }

        public void CleanUp()
        {
            // Removal with new delegate instances still works, because delegates that point to the
            // same method on the same object compare equal.
            this.Loaded -= new RoutedEventHandler(AuthenticateBox_Loaded);
            this.Closing -= new System.ComponentModel.CancelEventHandler(AuthenticateBox_Closing);
        }

        private void AuthenticateBox_Loaded(object sender, RoutedEventArgs e)
        {
            var windowHandle = new System.Windows.Interop.WindowInteropHelper(this).Handle;
            if (windowHandle != System.IntPtr.Zero)
                Windows.SetForegroundWindow(windowHandle);

            // Adding the below timer to check whether the task is aborted
            // Without this the customer activity will wait for the dialog after the task is aborted
            mAbortTimer.Interval = TimeSpan.FromMilliseconds(250);
            mAbortTimer.Tick += (s, a) =>
            {
                // A close from here leaves IsOKClicked false, since only btnOK_Click sets it, so
                // callers see an aborted dialog the same way as a cancelled one.
                if (this.IsTaskAborting)
                    this.Close();
            };
            mAbortTimer.Start();
        }

        public string EnteredUsername
        {
            get;
            set;
        }
        public string EnteredPassword
        {
            get;
            set;
        }

        public bool IsOKClicked
        {
            get;
            set;
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            EnteredUsername = txtUsername.Text;
            EnteredPassword = txtPassword.Password;
            IsOKClicked = true;
            this.Close();
        }

        public void setCaption(string Caption)
        {
            this.topTextBlock.Text = Caption;
        }
    }
}
