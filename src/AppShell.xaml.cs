/*
 * Shell page whose constructor only loads its XAML-defined layout.
 */
namespace QrXpress
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }
    }
}
