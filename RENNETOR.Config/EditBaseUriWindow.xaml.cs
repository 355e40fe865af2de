/*
 * Dialog for editing a base URI string: it is its own DataContext, so its markup binds to BaseUri,
 * and it closes with DialogResult true on confirm or false on cancel. The edited text stays in
 * BaseUri after closing; the window validates nothing.
 */
using System.ComponentModel;
using System.Windows;

namespace RENNETOR.Config
{
    public partial class EditBaseUriWindow : Window, INotifyPropertyChanged
    {
        private string _baseUri;
        public string BaseUri { get => _baseUri; set { _baseUri = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BaseUri))); } }
        public event PropertyChangedEventHandler? PropertyChanged;

        public EditBaseUriWindow(string currentBaseUri)
        {
            _baseUri = currentBaseUri;
            // Set before InitializeComponent so bindings created by the markup resolve against
            // this window immediately.
            DataContext = this;
            InitializeComponent();
        }

        private void HandleCancel(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void HandleConfirm(object? sender, RoutedEventArgs e)
        {
            DialogResult = true;
            Close();
        }


    }
}
