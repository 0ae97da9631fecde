/*
 * Lists the pages the app's navigation can show.
 */
namespace GSPNToolV2.Core.Enums;

public enum NavigationPage
{
    Overview,
    Device,
    DeviceDate,
    Color,
    Battery,
    History,
    Settings
}
