/*
 * Tests PluginDlg end to end. Each test builds an install folder under a fresh temp directory and
 * points the registry's VioletPath at it. It then runs the dialog modally, feeding the movie's
 * actions as standard-input lines and capturing what the player is handed from standard error.
 * Serve adds a local HTTP server for download and request cases. Tests run one at a time because
 * the console streams and the registry value are shared by the whole process.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using PluginEditor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization=true)]

public class PluginDlgTests
{
  /// <summary>
  /// xUnit makes a new instance per test, so each test gets its own directory.
  /// </summary>
  string dir=Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
  //-----------------
  public PluginDlgTests()
  {
    Directory.CreateDirectory(dir+"/install/Lecture");
    Directory.CreateDirectory(dir+"/install/Frame");
    File.WriteAllText(dir+"/install/Lecture/TextPlayer.swf", "player");
    File.WriteAllText(dir+"/install/Frame/Player.swf", "frame");
    // Same key and value name that Utils reads as VioletPath.
    Registry.SetValue("HKEY_CURRENT_USER\\Software\\PluginEditor", "VioletPath", dir+"/install");
  }
  //-----------------
  // The dialog as "Open Dialog" starts it.
  static PluginDlg Dlg(string command, string param, string target)
  {
    return new PluginDlg(new[]{"", command, param, target, "Tiêu đề"});
  }
  //-----------------
  // Shows dlg with the movie's lines; returns what the player was handed.
  static string Run(PluginDlg dlg, string lines, DialogResult expected)
  {
    // The trailing Close ends the movie; without it, reading stops at end of input and ShowDialog
    // would never return.
    Console.SetIn(new StringReader(lines+"Close\n"));
    var err=new StringWriter();
    Console.SetError(err);
    Assert.Equal(expected, dlg.ShowDialog());
    // Dropping \r lets the assertions use \n on any platform.
    return err.ToString().Replace("\r", "");
  }
  //-----------------
  // Serves body on 127.0.0.1 until the test ends; returns the URL of path.
  static string Serve(string path, string body)
  {
    // Port 0 makes the system pick a free port, which is released so HttpListener can take it by
    // its explicit prefix.
    var probe=new TcpListener(IPAddress.Loopback, 0);
    probe.Start();
    string url="http://127.0.0.1:"+((IPEndPoint)probe.LocalEndpoint).Port+"/";
    probe.Stop();
    var listener=new HttpListener();
    listener.Prefixes.Add(url);
    listener.Start();
    new Thread(()=>
    {
      while(true)
      {
        // Every request gets the same body whatever its path; the background thread lets the
        // process exit despite the endless loop.
        var ctx=listener.GetContext();
        byte[] data=Encoding.UTF8.GetBytes(body);
        ctx.Response.OutputStream.Write(data, 0, data.Length);
        ctx.Response.Close();
      }
    }){IsBackground=true}.Start();
    return url+path;
  }
  //-----------------
  [Fact]
  public void StartLoadsMovieTakesSizeAndCloseEndsWithoutOk()
  {
    var dlg=Dlg("Text", "a=1", "out.txt");
    string err=Run(dlg, "Size\t400,300\n", DialogResult.Cancel);
    // The dialog appends Lecture with backslashes to VioletPath as stored, so the expected path
    // mixes separators.
    string lecture=dir+"/install\\Lecture\\";
    // The param comes first, then command, the target as dataPath, and appPath.
    Assert.Contains("FlashVars=a=1&command=Text&dataPath=out.txt&appPath="+lecture+"&applicationId=&allowLog=\n", err);
    Assert.Contains("Movie="+lecture+"PluginEditor.swf\n", err);
    Assert.Equal("Tiêu đề", dlg.Text);
    Assert.Equal(new System.Drawing.Size(400, 300), dlg.ClientSize);
    Assert.Equal(FormBorderStyle.FixedDialog, dlg.FormBorderStyle);
  }
  //-----------------
  [Fact]
  public void OkSendsTextToTarget()
  {
    // Three target kinds: a file path receives the text, "internal" keeps it in DialogTextResult,
    // and an empty target writes it to standard output.
    Run(Dlg("Text", "", dir+"/out.txt"), "OK\tmột\n", DialogResult.OK);
    Assert.Equal("một", File.ReadAllText(dir+"/out.txt"));
    var dlg=Dlg("Text", "", "internal");
    Run(dlg, "OK\thai\n", DialogResult.OK);
    Assert.Equal("hai", dlg.DialogTextResult);
    var output=new StringWriter();
    Console.SetOut(output);
    Run(Dlg("Text", "", ""), "OK\tba\n", DialogResult.OK);
    Assert.Equal("ba\n", output.ToString().Replace("\r", ""));
  }
  //-----------------
  XmlDocument Package(string param, string image, DialogResult expected)
  {
    File.WriteAllText(dir+"/sound.mp3", "sound");
    // Lines without a tab set movie variables; the OK line hands the XML, with the image in nested
    // attributes and the sound under EXTRA/FILES.
    Run(Dlg("Plugin", param, dir+"/pack"), "defPlayer=TextPlayer.swf\ndefUsingFile=IMAGE_INFO.src\nOK\t<DATA>"+
      "<IMAGE_INFO src='"+image+"'><IMAGE_INFO src1='"+image+"'/></IMAGE_INFO>"+
      "<EXTRA><FILES file_1='"+dir+"/sound.mp3' other='x'/></EXTRA></DATA>\n", expected);
    var doc=new XmlDocument();
    doc.Load(dir+"/pack/Scenario.xvl");
    return doc;
  }
  //-----------------
  [Fact]
  public void PluginMakesPackage()
  {
    File.WriteAllText(dir+"/image.png", "image");
    XmlDocument doc=Package("", dir+"/image.png", DialogResult.OK);
    // The player and the referenced files are copied into Common; Player.swf comes from
    // install/Frame.
    foreach(string file in new[]{"Common/TextPlayer.swf", "Common/image.png", "Common/sound.mp3", "Player.swf"})
      Assert.True(File.Exists(dir+"/pack/"+file), file);
    var root=doc.DocumentElement;
    Assert.Equal("LECTURE_INFO", root.Name);
    Assert.False(root.HasAttribute("Info"));
    var plugin=(XmlElement)root.SelectSingleNode("SECTION_INFO/ITEM_INFO/PLUGIN");
    Assert.Equal("TextPlayer.swf|Common\\TextPlayer.swf|IMAGE_INFO.src", plugin.GetAttribute("player")+"|"+
      plugin.GetAttribute("url")+"|"+plugin.GetAttribute("filetags"));
    // Absolute paths, nested or under EXTRA, are rewritten to Common-relative paths.
    Assert.Equal("Common\\image.png", ((XmlElement)plugin.SelectSingleNode("IMAGE_INFO")).GetAttribute("src"));
    Assert.Equal("Common\\image.png", ((XmlElement)plugin.SelectSingleNode("IMAGE_INFO/IMAGE_INFO")).GetAttribute("src1"));
    Assert.Equal("Common\\sound.mp3", ((XmlElement)plugin.SelectSingleNode("EXTRA/FILES")).GetAttribute("file_1"));

    // With param Change the package is rebuilt, and the deleted Player.swf is not copied again.
    File.Delete(dir+"/pack/Player.swf");
    Package("Change", dir+"/image.png", DialogResult.OK);
    Assert.False(File.Exists(dir+"/pack/Player.swf"));

    // A missing player is shown as an error; the dialog stays open and makes no package.
    string captions="";
    // The error box is modal, so a timer closes every form but the dialog and records its caption;
    // the ArrayList copy keeps closing from changing the collection being enumerated.
    using(var timer=new System.Windows.Forms.Timer{Interval=100, Enabled=true})
    {
      timer.Tick+=delegate
      {
        foreach(Form box in new System.Collections.ArrayList(Application.OpenForms))
          if(!(box is PluginDlg)) { captions+=box.Text; box.Close(); }
      };
      // Missing.swf is absent from install/Lecture, so OK fails and the added Close ends with
      // Cancel.
      Run(Dlg("Plugin", "", dir+"/none"), "defPlayer=Missing.swf\nOK\t<DATA><TEXT_INFO/><EXTRA/></DATA>\n", DialogResult.Cancel);
    }
    Assert.Equal("Lỗi", captions);
    Assert.False(File.Exists(dir+"/none/Scenario.xvl"));
  }
  //-----------------
  [Fact]
  public void PluginDownloadsHttpFile()
  {
    // The image is a URL on the local server; it is downloaded into Common under the URL's file
    // name.
    XmlDocument doc=Package("", Serve("web.png", "web image"), DialogResult.OK);
    Assert.Equal("web image", File.ReadAllText(dir+"/pack/Common/web.png"));
    Assert.NotNull(doc.SelectSingleNode("//IMAGE_INFO[@src='Common\\web.png']"));
  }
  //-----------------
  [Fact]
  public void OpenDialogAnswersWithNestedResult()
  {
    // The nested dialog's arguments use the same pipe-separated layout as Dlg's array; the first
    // is answered OK, the second closed.
    string err=Run(Dlg("Text", "", ""), "Open Dialog\t|Text||internal|Con\nOK\tkết quả\n"+
      "Open Dialog\t|Text||internal|Con\nClose\n", DialogResult.Cancel);
    // The nested result reaches the outer movie as appListener.data, then appListener.response.
    Assert.Contains("appListener.data=kết quả\nappListener.response=Open OK\n", err);
    Assert.Contains("appListener.data=\nappListener.response=Open Cancel\n", err);
  }
  //-----------------
  [Fact]
  public void RequestHttpAnswersBodyOrFailure()
  {
    // Port 1 on loopback is expected to refuse the connection.
    string err=Run(Dlg("Text", "", ""), "Request Http\t"+Serve("", "a b&c")+"\nRequest Http\thttp://127.0.0.1:1/\n", DialogResult.Cancel);
    // The body comes back URL-encoded: the space becomes %20 and the & becomes %26.
    Assert.Contains("appListener.data=a%20b%26c\nappListener.response=Response OK\n", err);
    Assert.Contains("appListener.response=Response Failed\n", err);
  }
}
