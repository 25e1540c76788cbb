/*
 * Attached property that lets XAML attach an ICommand to any UIElement and run it when something
 * is dropped on that element, passing the dropped data object as the command parameter.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace Skrypter.Others
{
    public static class Behaviours
    {
        public static readonly DependencyProperty BehaviourProperty =
            DependencyProperty.RegisterAttached("Behaviour", typeof(ICommand),
                typeof(Behaviours), new FrameworkPropertyMetadata(null,
                    FrameworkPropertyMetadataOptions.None,
                    new PropertyChangedCallback(OnBehaviourChanged)));

        public static ICommand GetBehaviour(DependencyObject d)
        {
            return (ICommand)d.GetValue(BehaviourProperty);
        }

        public static void SetBehaviour(DependencyObject d, ICommand value)
        {
            d.SetValue(BehaviourProperty, value);
        }

        /// <summary>
        /// Runs on every value change, including a change to null; the handler then stays attached
        /// and Control_Drop finds no command. Non-UIElements throw.
        /// </summary>
        private static void OnBehaviourChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            UIElement control = d as UIElement;
            if (control != null)
            {
                // Removed first, so a rebinding leaves one handler and a drop runs the command once.
                control.Drop -= Control_Drop;
                control.Drop += Control_Drop;
            }
            else
                throw new ApplicationException("Non UIElement");
        }

        private static void Control_Drop(object s, DragEventArgs a)
        {
            // The command is read from the element at drop time, so a rebound command takes effect
            // without rewiring; CanExecute gates Execute with the same data.
            ICommand command = GetBehaviour((DependencyObject)s);
            if (command != null)
            {
                if (command.CanExecute(a.Data))
                {
                    command.Execute(a.Data);
                }
            }
        }
    }
}
