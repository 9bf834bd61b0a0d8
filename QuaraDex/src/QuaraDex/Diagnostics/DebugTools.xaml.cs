/*
 * Holds a bindable list of debug controls and starts hidden.
 */
namespace QuaraDex.Diagnostics
{
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;

    public partial class DebugTools : UserControl
    {
        public DebugTools()
        {
            // The collection is created before InitializeComponent, so it is non-null when the
            // markup is loaded.
            this.DebugControls = new ObservableCollection<FrameworkElement>();

            this.InitializeComponent();

            this.Visibility = Visibility.Collapsed;
        }

        public ObservableCollection<FrameworkElement> DebugControls { get; set; }
    }
}
