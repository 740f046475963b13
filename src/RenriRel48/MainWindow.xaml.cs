/*
 * Main window, initialized from its XAML markup.
 */
using System.Windows;

namespace PelvoBex
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
