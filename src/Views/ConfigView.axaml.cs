/*
 * Avalonia user control whose layout and content come from its paired XAML markup.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace HeartlandRazor.Views;

public partial class ConfigView : UserControl
{
    public ConfigView()
    {
        // Loads the XAML-defined child controls into this instance.
        InitializeComponent();
    }
}
