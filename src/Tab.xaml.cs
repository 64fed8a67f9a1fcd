/*
 * Hosts one tab preview for Com. Whenever its state changes to anything but minimized it minimizes
 * itself again, so it serves only as a source for a taskbar thumbnail.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using Microsoft.Windows.Themes;

namespace Winfox
{
    /// <summary>
    /// Interaction logic for Tab.xaml
    /// </summary>
    public partial class Tab : System.Windows.Window
    {
        public Tab()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if( this.WindowState == WindowState.Minimized )
                return;
            // Setting Minimized raises StateChanged again, which the check above ends.
            this.WindowState = WindowState.Minimized;
        }
    }
}
