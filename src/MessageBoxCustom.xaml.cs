/*
 * Modal yes/no prompt: RunOtherScript shows the given message and blocks in ShowDialog until a
 * button closes the window, then returns Reply. The remember-for-all checkbox is read afterwards
 * through RememberCheckbox.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Skrypter
{
    /// <summary>
    /// Interaction logic for MessageBoxCustom.xaml
    /// </summary>
    public partial class MessageBoxCustom : Window
    {
        /// <summary>
        /// Stays false when the window is closed without either button, so that case reads as no.
        /// </summary>
        public bool Reply;
        public bool RememberForAll = false;
        public MessageBoxCustom()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Reply = true;
            this.Close();
        }

        /// <summary>
        /// Works once per instance, since a closed window cannot be shown again.
        /// </summary>
        public bool RunOtherScript(String text)
        {
            this.tbMsg.Text = text;
            this.ShowDialog();
            return this.Reply;
        }        

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            this.Reply = false;
            this.Close();
        }
        public bool RememberCheckbox()
        {
            return this.RememberForAll;
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            this.RememberForAll = true;
        }

        private void Chk_Unchecked(object sender, RoutedEventArgs e)
        {
            this.RememberForAll = false;
        }
    }
}
