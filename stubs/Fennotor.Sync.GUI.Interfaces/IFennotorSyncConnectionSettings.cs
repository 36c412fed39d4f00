// Stand-in for the maker's Fennotor.Sync.GUI.Interfaces library: the contract by which the sync host
// shows a plug-in's settings control and stores its ConnectionInfo.
using System.Windows.Controls;

namespace Fennotor.Sync.GUI.Interfaces
{
    public interface IFennotorSyncConnectionSettings
    {
        UserControl Control { get; }
        string ConnectionInfo { get; set; }
    }
}
