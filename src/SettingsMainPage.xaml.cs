using System.Windows.Controls;

namespace RenviRio;

public partial class SettingsMainPage : UserControl
{
    public SettingsMainPage()
    {
        // Loads the markup's empty Grid as this control's content.
        InitializeComponent();
    }
}
