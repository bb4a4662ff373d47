/*
 * Entry point that needs at least seven command-line arguments and stores items five and six for
 * the Flash variables. It passes the full array, whose first item is the executable path, to the
 * dialog, and OK ends the process with exit code 1.
 */
using System;
using System.Windows.Forms;

namespace PluginEditor
{
  static class Program
  {
    public static string appId;
    public static string allowLog;
    //-----------------
    [STAThread]
    static void Main()
    {
      string[] arr=Environment.GetCommandLineArgs();
      if(arr.Length<7)
      {
        string messText="Chương trình này không chạy được một mình.";
        MessageBox.Show(messText, null, MessageBoxButtons.OK, MessageBoxIcon.Error);
        return;

      }
      appId=arr[5];
      allowLog=arr[6];
      PluginDlg dlg=new PluginDlg(arr);
      if (dlg.ShowDialog() == DialogResult.OK) Environment.Exit(1);
    }
  }
}
