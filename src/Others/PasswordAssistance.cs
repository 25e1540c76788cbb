/*
 * Keeps a PasswordBox's Password and a bindable BoundPassword string in step, since Password
 * itself cannot be bound. BindPassword switches syncing on and off by attaching the box's
 * PasswordChanged handler; typing copies the text into BoundPassword, and a new BoundPassword
 * value is written into the box. A private UpdatingPassword flag marks writes that came from the
 * box so they are not copied back.
 */
using System.Windows;
using System.Windows.Controls;

namespace Skrypter.Others
{
    public static class PasswordAssistance
    {
        public static readonly DependencyProperty BoundPassword =
            DependencyProperty.RegisterAttached("BoundPassword", typeof(string),
            typeof(PasswordAssistance), new PropertyMetadata(string.Empty, OnBoundPasswordChanged));

        public static readonly DependencyProperty BindPassword =
            DependencyProperty.RegisterAttached("BindPassword", typeof(bool),
            typeof(PasswordAssistance), new PropertyMetadata(false, OnBindPasswordChanged));

        private static readonly DependencyProperty UpdatingPassword =
            DependencyProperty.RegisterAttached("UpdatingPassword", typeof(bool),typeof(PasswordAssistance), new PropertyMetadata(false));

        /// <summary>
        /// Also returns while BindPassword is still false, so a BoundPassword value set before it
        /// is not written into the box. The callback only fires on a change, so setting the same
        /// text again leaves the box alone.
        /// </summary>
        private static void OnBoundPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var box = d as PasswordBox;

            // only handle this event when the property is attached to a PasswordBox
            // and when the BindPassword attached property has been set to true
            if (box == null || !GetBindPassword(d))
                return;

            // avoid recursive updating by ignoring the box's changed event
            box.PasswordChanged -= HandlePasswordChanged;

            var newValue = (string)e.NewValue;

            // When the change came from typing, the box already holds this text, so it is left
            // untouched.
            if (!GetUpdatingPassword(box))
            {
                box.Password = newValue;
            }

            // Re-added after the write, so setting Password above triggered no copy-back and the
            // handler is attached again afterwards.
            box.PasswordChanged += HandlePasswordChanged;
        }

        private static void OnBindPasswordChanged(DependencyObject dp, DependencyPropertyChangedEventArgs e)
        {
            if (!(dp is PasswordBox box))
                return;

            var oldValue = (bool)e.OldValue;
            var newValue = (bool)e.NewValue;

            if (oldValue)
            {
                box.PasswordChanged -= HandlePasswordChanged;
            }

            if (newValue)
            {
                box.PasswordChanged += HandlePasswordChanged;
            }
        }

        /// <summary>
        /// The flag is set around the write because OnBoundPasswordChanged runs during
        /// SetBoundPassword and must skip writing back into the box.
        /// </summary>
        private static void HandlePasswordChanged(object sender, RoutedEventArgs e)
        {
            var box = sender as PasswordBox;

            SetUpdatingPassword(box, true);
            SetBoundPassword(box, box.Password);
            SetUpdatingPassword(box, false);
        }

        public static void SetBindPassword(DependencyObject dp,bool value)
        {
            dp.SetValue(BindPassword, value);
        }

        public static bool GetBindPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(BindPassword);
        }

        public static string GetBoundPassword(DependencyObject dp)
        {
            return (string)dp.GetValue(BoundPassword);
        }

        public static void SetBoundPassword(DependencyObject dp, string value)
        {
            dp.SetValue(BoundPassword, value);
        }

        private static bool GetUpdatingPassword(DependencyObject dp)
        {
            return (bool)dp.GetValue(UpdatingPassword);
        }

        private static void SetUpdatingPassword(DependencyObject dp, bool value)
        {
            dp.SetValue(UpdatingPassword, value);
        }
    }
}
