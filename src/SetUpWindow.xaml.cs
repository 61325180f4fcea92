/*
 * Settings window code-behind that only loads its XAML content.
 */
using System.Windows;

namespace QuariVio
{
    public partial class SetUpWindow : Window
    {
        public SetUpWindow()
        {
            InitializeComponent();
        }
    }
}
