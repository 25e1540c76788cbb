/*
 * On/off switch control whose only state is the IsChecked dependency property. Its change callback
 * OnChange sets the track fill, shows the matching label and starts the "Right" or "Left"
 * storyboard that slides Dot. Because of this, setting IsChecked from code or a binding looks the
 * same as a click. Clicks on the dot, the track or either label all go through
 * Dot_MouseLeftButtonDown, which flips IsChecked.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace Skrypter
{
    /// <summary>
    /// Interaction logic for ToggleButton.xaml
    /// </summary>
    public partial class ToggleButton : UserControl
    {

        

        private Thickness LeftSide = new Thickness(-94.0, 0, 0, 0);
        private Thickness RightSide = new Thickness(0.0, 0, -94, 0);
        /// <summary>
        /// Track fills, grey for off and green for on; OnChange reads them from the instance, so
        /// each control has its own brushes.
        /// </summary>
        private SolidColorBrush Off = new SolidColorBrush(Color.FromRgb(160, 160, 160));
        private SolidColorBrush On = new SolidColorBrush(Color.FromRgb(50, 205, 50));

        public ToggleButton()
        {
            InitializeComponent();

            // IsChecked already defaults to false, so assigning false raises no change and
            // OnChange does not run; the off look is therefore set here directly.
            this.Back.Fill = Off;
            this.IsChecked = false;
            this.Dot.Margin = LeftSide;

            this.OnToggle.Visibility = Visibility.Hidden;
            this.OffToggle.Visibility = Visibility.Visible;
        }
        public bool IsChecked
        {
            get { 
                return (bool) GetValue(toggleProperty); 
            }
            set { 
                SetValue(toggleProperty, value); 
            }
        }

        /// <summary>
        /// Registered without a default value, so the bool default of false applies, and OnChange
        /// runs only when the value actually changes.
        /// </summary>
        public static DependencyProperty toggleProperty =
            DependencyProperty.Register
            (
                "IsChecked", 
                typeof(bool), 
                typeof(ToggleButton),
                new PropertyMetadata(OnChange));


        public void Dot_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Changing IsChecked here raises OnChange, which applies the same fill, label
            // visibility and storyboard again for the new value.
            if (IsChecked == false)
            {
                this.Back.Fill = On;
                this.IsChecked = true;
                this.OnToggle.Visibility = Visibility.Visible;
                this.OffToggle.Visibility = Visibility.Hidden;
                this.MoveDot("Right", this.Dot);
            } else
            {
                this.Back.Fill = Off;
                this.IsChecked = false;
                this.OnToggle.Visibility = Visibility.Hidden;
                this.OffToggle.Visibility = Visibility.Visible;
                this.MoveDot("Left", this.Dot);
            }
            
              
            
        }

        /// <summary>
        /// storyboardKey must be a storyboard key in the control's resources, "Right" or "Left";
        /// the dot parameter is ignored and Dot is always animated.
        /// </summary>
        private void MoveDot(string storyboardKey, Ellipse dot)
        {
            Storyboard sb = this.Resources[storyboardKey] as Storyboard;
            sb.Begin(this.Dot);
        }

        /// <summary>
        /// Static callback for every IsChecked change; obj is the control whose value changed.
        /// Assigning IsChecked the value it already holds raises no further change, so this call
        /// does not recurse.
        /// </summary>
        public static void OnChange(DependencyObject obj, DependencyPropertyChangedEventArgs args)
        {
            ToggleButton control = (ToggleButton)obj;

            if (control.IsChecked)
            {

                control.Back.Fill = control.On;
                control.IsChecked = true;
                control.OnToggle.Visibility = Visibility.Visible;
                control.OffToggle.Visibility = Visibility.Hidden;
                control.MoveDot("Right", control.Dot);
            }
            else
            {
                control.Back.Fill = control.Off;
                control.IsChecked = false;
                control.OnToggle.Visibility = Visibility.Hidden;
                control.OffToggle.Visibility = Visibility.Visible;
                control.MoveDot("Left", control.Dot);
            }
        }
        /// <summary>
        /// Track, on-label and off-label clicks are all passed to the dot handler, so a click on
        /// any part of the switch toggles it.
        /// </summary>
        private void Back_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Dot_MouseLeftButtonDown(sender, e);
        }

        private void OnToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Dot_MouseLeftButtonDown(sender, e);
        }

        private void OffToggle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Dot_MouseLeftButtonDown(sender, e);
        }
    }
}
