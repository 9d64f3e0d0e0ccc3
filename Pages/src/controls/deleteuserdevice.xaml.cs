using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Pages;

/// <summary>
/// Interaction logic for DeleteUserDevice.xaml
/// </summary>
public partial class DeleteUserDevice : Window
{
    private readonly List<UserDeviceViewModel> items;

    public DeleteUserDevice(IEnumerable<DeviceInfo> deletableUserDevices)
    {
        InitializeComponent();

        // Order() sorts with DeviceInfo's default comparer, so the list shows devices in that
        // order. ToList builds the view models once, and their check states persist.
        items = deletableUserDevices.Order().Select(x => new UserDeviceViewModel(x)).ToList();
        deletableDevices.ItemsSource = items;
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // This becomes ShowDialog's return value; true means delete.
        DialogResult = true;
        Hide();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Hide();
    }

    /// <summary>
    /// Returns checked devices in displayed order, or an empty list when nothing is checked.
    /// </summary>
    public List<DeviceInfo> GetSelectedItems() => items.Where(x => x.IsChecked).Select(x => x.DeviceInfo).ToList();
}

/// <summary>
/// View model for a user device item in the deletable devices list.
/// </summary>
public class UserDeviceViewModel
{
    public UserDeviceViewModel(DeviceInfo info)
    {
        DeviceInfo = info;
    }

    /// <summary>
    /// Gets the device info of this user device.
    /// </summary>
    public DeviceInfo DeviceInfo { get; init; }

    public string UserDeviceName => DeviceInfo.MenuLabel;
    /// <summary>
    /// Gets or sets whether this device is checked for deletion.
    /// </summary>
    public bool IsChecked { get; set; }
}
