/*
 * Lets code reach the view model behind a notification window.
 */
using System.Windows;
using SitStand.ViewModels;

namespace SitStand.Windows
{
    public interface INotificationWindow
    {
	    NotificationPageViewModel ViewModel { get; }
    }
}
