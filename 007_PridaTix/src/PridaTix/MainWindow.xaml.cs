/*
 * Main window code-behind, which only loads its XAML-defined content.
 */
using System.Windows;

namespace PridaTix
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
