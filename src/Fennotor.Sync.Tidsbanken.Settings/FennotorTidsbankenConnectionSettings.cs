/*
 * Pairs one settings view model with the user control that edits it, and exposes both through
 * IFennotorSyncConnectionSettings. The constructor passes the same view model to the control, so
 * ConnectionInfo read or written here or in the control reaches one object.
 */
using Fennotor.Sync.GUI.Interfaces;
using Fennotor.Sync.Tidsbanken;
using System.Windows.Controls;

namespace Fennotor.Sync.Tidsbanken.Settings
{
    public class FennotorTidsbankenConnectionSettings : IFennotorSyncConnectionSettings
    {
        private TidsbankenSyncSettingsViewModel ViewModel;

        private UserControl _Control;

        public UserControl Control
        {
            get { return _Control; }
            private set { _Control = value; }
        }

        public string ConnectionInfo
        {
            get { return ViewModel.ConnectionInfo; }
            set { ViewModel.ConnectionInfo = value; }
        }

        public FennotorTidsbankenConnectionSettings()
        {
            ViewModel = new TidsbankenSyncSettingsViewModel();

            _Control = new TidsbankenSyncSettingsWindow(ViewModel);
        }
    }
}
