using System.Reflection;
using System.Windows;

namespace ModemLogger
{
    /// <summary>
    /// Shows the program's name and version; OK closes it.
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            InitializeComponent();

            txtName.Text = Application.Current.MainWindow.Title;
            txtVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }
    }
}
