/*
 * Wraps a WPF window for one order, so a host can show it as a modal dialog or as a small modeless
 * window and get back its native handle. The caller builds it with a connection, may set
 * CurrentOrderId, then must call Setup before either show method, because Setup creates the window
 * and gives it the connection before the order id.
 */
using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Forms;
using Fennotor.Interop.UniV3.UserConnections;

namespace Fennotor.TidsbankenOrderTab.UI.Main
{
  public class MainGUI
  {
    private MainGuiWindow Window;
    public IUniClientConnection Connection { get; set; }

    /// <summary>
    /// -1 means no order, and the window gets it when no id is set before Setup.
    /// </summary>
    private int conf_CurrentOrderId = -1;


    public MainGUI(IUniClientConnection connection)
    {
      this.Connection = connection;
    }

    public int CurrentOrderId
    {
      set {
        conf_CurrentOrderId = value;
        // Forwarded once Setup has created the window; an id set before Setup is handed on by Setup.
        if (Window != null) Window.CurrentOrderId = conf_CurrentOrderId;
      }
    }

    public void Setup()
    {
      Window = new MainGuiWindow();
      Window.Connection = this.Connection;
      Window.CurrentOrderId = conf_CurrentOrderId;
    }

    public bool ShowDialog()
    {
      try {
        // A null DialogResult, as when the window closes without one, counts as false.
        return Window.ShowDialog() ?? false;
      } catch(Exception ex){
        System.Windows.Forms.MessageBox.Show(ex.ToString(), "Advarsel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
      return false;
    }

    public int ShowDialogDx()
    {
      try {
        Window.Width = 50;
        Window.Height = 50;
        Window.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        Window.VerticalAlignment = VerticalAlignment.Top;
        Window.Show();
        WindowInteropHelper helper = new WindowInteropHelper(Window);
        // EnsureHandle returns the window's native handle, which is narrowed to int; any exception
        // returns 0.
        return (int)helper.EnsureHandle();
      } catch(Exception ex){
        System.Windows.Forms.MessageBox.Show(ex.ToString(), "Advarsel", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
      }
      return 0;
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
}
