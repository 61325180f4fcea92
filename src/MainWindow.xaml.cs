/*
 * Main window code-behind: disposes the view model in its DataContext once the window closes, and
 * opens the settings window modally.
 */
using System.Windows;
using QuariVio.ViewModel;

namespace QuariVio
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // 关闭窗口时停止轮询并释放串口
            Closed += (s, e) => ((MianWindowViewModel)DataContext).Dispose();
        }

        private void ButtonSetUp_Click(object sender, RoutedEventArgs e)
        {
            new SetUpWindow { Owner = this }.ShowDialog();
        }
    }
}
