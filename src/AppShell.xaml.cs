/*
 * Code-behind for the app's Shell, whose layout comes from its XAML markup.
 */
using GeoCampus.Views;

namespace GeoCampus
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            // Builds the shell's content from that XAML, before any named element can be used.
            InitializeComponent();
        }
    }
}
