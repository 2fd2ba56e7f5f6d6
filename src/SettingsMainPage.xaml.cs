using System.Windows.Controls;

namespace RenviRio;

public partial class SettingsMainPage : UserControl
{
    public SettingsMainPage()
    {
        // Loads the tabs of the three settings pages.
        InitializeComponent();
    }
}
