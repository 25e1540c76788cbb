/*
 * WPF application class; its constructor adds no startup work of its own.
 */
using System.Windows;

namespace Skrypter
{
    public partial class App : Application
    {
        public App()
        {
        }
    }
}
