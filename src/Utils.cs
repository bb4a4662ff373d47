/*
 * Reads the program's settings from one current-user registry key and shows error boxes.
 * VioletPath stays null until ReadVioletPath runs.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace PluginEditor
{
  public static class Utils
  {
    public static string VioletPath;
    const string keyName="HKEY_CURRENT_USER\\Software\\PluginEditor";
    //-----------------
    public static void ReadVioletPath()
    {
      // Gives "" when the key exists without this value, but null when the key itself is absent.
      VioletPath=(string)Registry.GetValue(keyName, "VioletPath", "");
    }
    //-----------------
    public static string ReadLicenseInfo()
    {
      return (string)Registry.GetValue(keyName, "LicenseInfo", null);
    }
    //-----------------
    public static void ShowError(string text)
    {
      MessageBox.Show(text, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
  }
}
