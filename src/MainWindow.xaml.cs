/*
 * Hosts the main window. It builds a SkrypterViewModel as the DataContext, hands it this window's
 * Close as its CloseAction, and keeps the AvalonEdit editor text and the view model's QueryString
 * in step both ways. The window can be dragged only while the pointer is over the title element,
 * which the canmove flag tracks. Other handlers expand or collapse the top-level server tree items
 * and show the password while the eye icon is held. They also forward server list and language
 * selection changes to view model commands.
 */
using Skrypter.ViewModels;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Skrypter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {        

        /// <summary>
        /// True only between the title's MouseEnter and MouseLeave, so a left press anywhere else
        /// in the window does not start a drag.
        /// </summary>
        public bool canmove = false;

        public MainWindow()
        {
            InitializeComponent();

            var viewModel = new SkrypterViewModel();
            this.DataContext = viewModel;

            // A CloseAction the view model already set is kept; only a missing one is filled with
            // this window's Close.
            if (viewModel.CloseAction == null)
              viewModel.CloseAction = new Action(Close);

            // TextEditor.Text is no dependency property, so QueryString is joined to it here and in
            // TextEditor_TextChanged.
            viewModel.PropertyChanged += (s, e) =>
            {
                // The inequality check stops the echo: an edit typed in the editor has already
                // copied Text into QueryString, so the editor is not given its own text back.
                if (e.PropertyName == "QueryString" && this.textEditor.Text != viewModel.QueryString)
                    this.textEditor.Text = viewModel.QueryString;
            };

            using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader("Resources\\sql.xml"))
            {
                // With no resolver, the reader does not fetch external DTDs or entities named in
                // the highlighting file.
                reader.XmlResolver = null;
                this.textEditor.SyntaxHighlighting = HighlightingLoader.Load(reader, HighlightingManager.Instance);
            }
        }

        #region move form

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (this.canmove)
                this.DragMove();
        }

        private void Title_MouseEnter(object sender, MouseEventArgs e)
        {
            
            this.canmove = true;
        }

        private void Title_MouseLeave(object sender, MouseEventArgs e)
        {            
            this.canmove = false;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            bool? anyExpanded = null;

            // If any top-level container is expanded, the click collapses them all; otherwise it
            // expands them all. With three servers and one open, a click closes all three, and the
            // next click opens all three.
            foreach(var item in this.tvServers.Items)
            {
                TreeViewItem treeViewItem = this.tvServers.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                if (treeViewItem.IsExpanded)
                    anyExpanded = true;
            }

            if (anyExpanded == true)
            {
                foreach(var item in this.tvServers.Items)
                {
                    TreeViewItem treeViewItem = this.tvServers.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                    treeViewItem.IsExpanded = false;
                    anyExpanded = false;
                }
            }
            else
            {
                foreach(var item in this.tvServers.Items)
                {
                    TreeViewItem treeViewItem = this.tvServers.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                    treeViewItem.IsExpanded = true;
                    anyExpanded = true;
                }
            }
        }
        #endregion

        private void BtnRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Expands every top-level server item and leaves nested items as they are.
            foreach (var item in this.tvServers.Items)
            {
                TreeViewItem treeViewItem = this.tvServers.ItemContainerGenerator.ContainerFromItem(item) as TreeViewItem;
                treeViewItem.IsExpanded = true;
            }
        }

        private void Eye_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.PasswordBox.Visibility = Visibility.Hidden;
            this.ShowPassword.Visibility = Visibility.Visible;
            this.Eye.Foreground = new SolidColorBrush(Color.FromRgb(1, 240, 251));

        }

        private void Eye_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.PasswordBox.Visibility = Visibility.Visible;
            this.ShowPassword.Visibility = Visibility.Hidden;
            this.Eye.Foreground = new SolidColorBrush(Color.FromRgb(222, 222, 222));
        }

        private void Eye_MouseLeave(object sender, MouseEventArgs e)
        {
            // Leaving the icon restores the masked box, so releasing the button elsewhere does not
            // leave the password shown.
            this.PasswordBox.Visibility = Visibility.Visible;
            this.ShowPassword.Visibility = Visibility.Hidden;
            this.Eye.Foreground = new SolidColorBrush(Color.FromRgb(222, 222, 222));
        }

        private void BtnClearServer_Click(object sender, RoutedEventArgs e)
        {
            // Clearing a non-empty selection raises SelectionChanged, so
            // LbServerList_SelectionChanged then runs the SelectedItemList command.
            this.lbServerList.UnselectAll();
        }

        /// <summary>
        /// The cast assumes DataContext is still the SkrypterViewModel set in the constructor; any
        /// other value makes it throw.
        /// </summary>
        private void TextEditor_TextChanged(object sender, EventArgs e)
        {
            ((SkrypterViewModel)this.DataContext).QueryString = this.textEditor.Text;
        }

        /// <summary>
        /// Runs the command with a null parameter on every selection change, including one that
        /// empties the selection.
        /// </summary>
        private void LbServerList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ((SkrypterViewModel)this.DataContext).SelectedItemList.Execute(null);
        }

        /// <summary>
        /// Runs only for a language picked once the window is shown. Refilling the list empties
        /// the selection, and that change runs nothing, since SLanguage is then null.
        /// </summary>
        private void CbLanguages_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var viewModel = (SkrypterViewModel)this.DataContext;
            if (this.IsLoaded && viewModel.SLanguage != null)
                viewModel.RefreshSelectedItems.Execute(null);
        }
    }
}
