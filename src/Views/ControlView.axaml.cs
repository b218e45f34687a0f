using Avalonia.Controls;

namespace HeartlandRazor.Views;
public partial class ControlView : UserControl { public ControlView() => InitializeComponent(); }
