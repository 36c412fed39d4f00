/*
 * Lets a COM host open the order tab dialog. The host first sets us, which builds the connection,
 * then calls Activate or ActivateForDx; both return false or 0 while no connection exists.
 * ActivateForDx keeps its dialog so later SetCurrent calls can pass it an order id.
 */
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.TidsbankenOrderTab.UI.Main;
using System.Runtime.InteropServices;
namespace CTimTidsbankenOrderTabLib
{
    [Guid("BF034519-5D20-4447-A01A-606EB9A48949")]
    [ClassInterface(ClassInterfaceType.None)]
    [ComVisible(true)]
    public class TimTidsbankenOrderTabGUICOM : ITimTidsbankenOrderTabGUICOM
    {

        MainGUI gui;

        private IUniClientConnection Connection { get; set; }

        public object us
        {
            get
            {
                return Connection.US;
            }
            set
            {
                // Casting to dynamic makes the helper overload be chosen at runtime from the
                // actual type of the object the host passes.
                Connection = ConnectionHelper.CreateUniClientConnectionFromUS((dynamic)value);
            }
        }

        public bool Activate()
        {

            if (Connection == null)
                return false;

            MainGUI mainGUI = new MainGUI(Connection);
            mainGUI.Setup();
            mainGUI.ShowDialog();

            return true;
        }

        public int ActivateForDx()
        {
            if (Connection == null)
                return 0;
            // Kept in a field, unlike in Activate, so SetCurrent can later reach this dialog.
            gui = new MainGUI(Connection);
            gui.Setup();
            return gui.ShowDialogDx();
        }

        public bool SetCurrent(int no)
        {
            // Before ActivateForDx has run, the order id is dropped, yet true is still returned.
            if (gui != null)
                gui.CurrentOrderId = no;
            return true;
        }
        public bool SaveData(int currentNo)
        {
            
            return true;
        }
        public bool CheckSave()
        {
            
            return true;
        }

    }

    public interface ITimTidsbankenOrderTabGUICOM
    {
        object us { get; set; }
        bool Activate();
        bool SetCurrent(int no);
        bool SaveData(int currentNo);
        bool CheckSave();
        int ActivateForDx();
    }
}
