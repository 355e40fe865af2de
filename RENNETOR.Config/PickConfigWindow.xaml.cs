/*
 * Provides a modal picker whose first item is a "none" option with a null ConfigEntry, which means
 * a new entry is created under ConfigName. That option is followed by one option per existing
 * entry. The window binds to itself and preselects the option whose Id matches the current entry.
 * PropertyChanged notifications keep the name field's visibility in step with the selection.
 */
using System.ComponentModel;
using System.Windows;
using RENNETOR.Common.Configuration;

namespace RENNETOR.Config
{
  public partial class PickConfigWindow : INotifyPropertyChanged
  {
    public List<ConfigEntryOption> ConfigOptions
    {
      get;
    }

    private ConfigEntryOption _selectedOption;
    public ConfigEntryOption SelectedOption
    {
      get => _selectedOption;
      set
      {
        var oldValue = _selectedOption;
        _selectedOption = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SelectedOption)));
        // Visibility depends only on whether the entry is null, so ConfigNameVisible is raised
        // only when switching between the "none" option and a real entry.
        if ((oldValue.ConfigEntry == null) != (_selectedOption.ConfigEntry == null))
        {
          PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfigNameVisible)));
        }
      }
    }

    private string _configName;
    public string ConfigName
    {
      get => _configName;
      set
      {
        // Setting the same name again raises no notification.
        if (_configName == value)
        {
          return;
        }

        _configName = value;

        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConfigName)));
      }
    }

    public Visibility ConfigNameVisible => SelectedOption.ConfigEntry != null ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler PropertyChanged;

    public PickConfigWindow(IList<ConfigEntry> configEntries, ConfigEntry? currentEntry)
    {
      ConfigOptions = [];
      var noneOption = new ConfigEntryOption(null);
      ConfigOptions.Add(noneOption);
      // Backing fields are set directly, so no PropertyChanged events are raised during
      // construction.
      _selectedOption = noneOption;
      _configName = "";

      foreach (var entry in configEntries)
      {
        var option = new ConfigEntryOption(entry);
        ConfigOptions.Add(option);
        // When currentEntry is null or matches no Id, the "none" option stays selected.
        if (currentEntry != null && entry.Id == currentEntry.Id)
        {
          _selectedOption = option;
        }
      }

      // DataContext is set before InitializeComponent, so bindings find the filled option list and
      // the selection.
      DataContext = this;
      InitializeComponent();
    }

    private void HandleCancel(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
      Close();
    }

    private void HandleConfirm(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
      Close();
    }
  }
}
