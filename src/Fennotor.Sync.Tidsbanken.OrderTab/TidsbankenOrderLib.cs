/*
 * COM-visible entry point through which a host shows the order form, after first setting us to
 * build the connection that every other method needs. Activate shows the form modally, while
 * ActivateForDx shows it modelessly, keeps it in Window and returns its handle. SetCurrent and
 * SetOrderNumber pass the order number only to that kept window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.Sync.Tidsbanken.OrderTab
{
    [ComVisible(true)]
    [Guid("C279C8B1-E4B4-4C7A-B103-D703BFEB48A4")]
    [ClassInterface(ClassInterfaceType.None)]
    public class TidsbankenOrderLib
    {
        #region Properties

        private TidsbankenOrderForm Window;
        private IUniClientConnection Connection { get; set; }
        #endregion
        public object us
        {
            get { return Connection.US; }
            // The value is passed as dynamic, so the overload of CreateUniClientConnectionFromUS
            // is chosen at run time from the value's actual type.
            set { Connection = Fennotor.Interop.UniV3.UserConnections.ConnectionHelper.CreateUniClientConnectionFromUS((dynamic)value); }
        }
        public TidsbankenOrderLib()
        {

        }
        
     
        public bool CheckSave()
        {
            return true;
        }

        public bool SaveData(int currentNo)
        {
            return true;
        }

        public bool Activate()
        {
            if (Connection == null)
                return false;
            // This modal form is not kept in Window, so SetOrderNumber cannot reach it and its box
            // stays disabled.
            TidsbankenOrderForm myform = new TidsbankenOrderForm(Connection);

            myform.ShowDialog();
            return true;
        }
        public IntPtr ActivateForDx()
        {
            if (Connection == null)
                return IntPtr.Zero;
            try
            {
                Window = new TidsbankenOrderForm(Connection);
                Window.Width = 100;
                Window.Height = 100;
                Window.HorizontalAlignment = HorizontalAlignment.Left;
                Window.VerticalAlignment = VerticalAlignment.Top;
                Window.Show();
                WindowInteropHelper wih = new WindowInteropHelper(Window);
                // EnsureHandle returns the window's native handle for the host, and a failure
                // shows its message and returns IntPtr.Zero, as with no connection.
                return wih.EnsureHandle();
            }
            catch (Exception fex)
            {
                MessageBox.Show(fex.Message);
            }
            return IntPtr.Zero;
        }

        public bool SetCurrent(int no)
        {
            return SetOrderNumber(no);
        }

        public bool Clear()
        {
            return false;
        }

        public bool SetOrderNumber(int orderNr)
        {
            try
            {
                // Before ActivateForDx has made a window this throws on the null field, and the
                // catch reports it and returns false.
                Window.SetOrder(orderNr);
                return true;
            }
            catch (Exception fex)
            {
                MessageBox.Show(fex.Message);
                return false;
            }
        }
    }
}
