/*
 * Code-behind that only loads the log view's layout from its markup.
 */
using Avalonia.Controls;

namespace HeartlandRazor.Views;

public partial class LogView : UserControl
{
    public LogView()
    {
        InitializeComponent();
    }
}
