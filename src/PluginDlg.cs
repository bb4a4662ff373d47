/*
 * Hosts a Flash editor movie in a dialog and acts as its host-side bridge. The movie is loaded
 * with query-string variables on Load, talks back through FSCommand events, and gets replies
 * through ResponseFlash, which writes variables under appListener. On an OK command the movie's
 * result goes to one of several places: a package folder (a Common subfolder, copied player files
 * and a Scenario.xvl XML), an in-memory field, standard output or a file. File references inside
 * the plugin XML are copied into Common and rewritten as relative paths.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Text;

namespace PluginEditor
{
  public class PluginDlg : Form
  {
   private System.ComponentModel.IContainer components;
   private AxShockwaveFlashObjects.AxShockwaveFlash axFlash;
   /// <summary>
   /// target is the output destination: a package folder for the Plugin command, the word internal
   /// for DialogTextResult, empty for standard output, and otherwise a file path.
   /// </summary>
   public string root, command, param, target, lecturePath;
   /// <summary>
   /// Holds the movie's OK text when target is internal; the parent dialog reads it after an Open
   /// Dialog command.
   /// </summary>
   public string DialogTextResult;
   //------------------------------
   protected override void Dispose(bool disposing)
   {
      if (disposing && (components != null))
         components.Dispose();
      base.Dispose(disposing);
   }
    //---------------
   private void InitializeComponent()
   {
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PluginDlg));
      this.axFlash = new AxShockwaveFlashObjects.AxShockwaveFlash();
      ((System.ComponentModel.ISupportInitialize)(this.axFlash)).BeginInit();
      this.SuspendLayout();
      // 
      // axFlash
      // 
      this.axFlash.Enabled = true;
      this.axFlash.Location = new System.Drawing.Point(0, 0);
      this.axFlash.Name = "axFlash";
      this.axFlash.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("axFlash.OcxState")));
      this.axFlash.Size = new System.Drawing.Size(800, 580);
      this.axFlash.TabIndex = 0;
      this.axFlash.FSCommand += new AxShockwaveFlashObjects._IShockwaveFlashEvents_FSCommandEventHandler(this.axFlash_FSCommand);
      // 
      // PluginDlg
      //  
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
      this.ClientSize = new System.Drawing.Size(292, 273);
      this.Controls.Add(this.axFlash);
      this.KeyPreview = true;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.Name = "PluginDlg";
      this.Text = "Công cụ Violet";
      this.Load += new System.EventHandler(this.PluginDlg_Load);
      this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.PluginDlg_KeyDown);
      ((System.ComponentModel.ISupportInitialize)(this.axFlash)).EndInit();
      this.ResumeLayout(false);
    }
    //-------------------------------------
   public PluginDlg(string[] Args)
   {
     InitializeComponent();
     // Args needs at least five entries, and index 4 becomes the window title.
     root=Args[0];
     command=Args[1];
     param=Args[2];
     target=Args[3];
     this.Text= Args[4];
     // ReadVioletPath must run before VioletPath is read. lecturePath ends with a backslash so
     // file names can be appended directly.
     Utils.ReadVioletPath();
     lecturePath=Utils.VioletPath+"\\Lecture\\";
   }
    //----------------------------------
   public static string GetRealFile(string filename)
   {
    string pathVirtual=Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+"\\VirtualStore";
    // Maps a path to its per-user VirtualStore copy by dropping the first two characters. For
    // example, C:\X\a.swf becomes the LocalAppData folder plus \VirtualStore\X\a.swf. That copy is
    // used when it exists; otherwise the input is returned unchanged.
    string pathVirtualFile=pathVirtual+filename.Substring(2);
   if(File.Exists(pathVirtualFile))
     return pathVirtualFile;
    return filename;
   }
    //------------------------------------
   private void ResponseFlash(string response, string data)
   {
     // data is set before response, so when the movie reacts to the response variable the matching
     // data is already in place.
     axFlash.SetVariable("appListener.data",data);
     axFlash.SetVariable("appListener.response",response);
   }
    //----------------------
   private void PluginDlg_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
   {
      // KeyPreview lets the form see these keys before the Flash control does, and each is
      // forwarded as a command variable for the movie.
      if (e.KeyCode == Keys.Escape)
         axFlash.SetVariable("command", "Press Esc");
      if (e.KeyCode == Keys.Enter)
         axFlash.SetVariable("command", "Press Enter");
      if (e.KeyCode == Keys.Delete)
         axFlash.SetVariable("command", "Press Delete");
   }
    //----------------------------
   private void PluginDlg_Load(object sender, EventArgs e)
   {
    // The window stays borderless and zero-sized until the movie sends a Size command.
    this.FormBorderStyle=FormBorderStyle.None;
    this.Width=this.Height=0;
    // param is placed first without a name, so it must itself be name=value pairs for the
    // following pairs to parse.
    axFlash.FlashVars=param+"&command="+command+"&dataPath="+target+"&appPath="+lecturePath+
        "&applicationId="+Program.appId+"&allowLog="+Program.allowLog;
    axFlash.Movie=lecturePath+"PluginEditor.swf";
   }
    //----------
   private bool CreateVioletPackage(string packPath, string plgStr, string licInfo)
   {
     // defPlayer is read from the movie and resolved under lecturePath, preferring a VirtualStore
     // copy.
     string defPlayerFile=GetRealFile(lecturePath+axFlash.GetVariable("defPlayer"));
     string fileName=Path.GetFileName(defPlayerFile);
      try
      {
      // With param Change, the folder and its Common files are not created or copied; only
      // Scenario.xvl is rewritten.
      if(param!="Change")
      {
        Directory.CreateDirectory(packPath);
        Directory.CreateDirectory(packPath+"\\Common");
        RetrieveFile(defPlayerFile, packPath+"\\Common\\"+fileName);
        RetrieveFile(Utils.VioletPath+"\\Frame\\Player.swf", packPath+"\\Player.swf");
      }
      string vdsPath=packPath+"\\Scenario.xvl";
      XmlDocument doc=new XmlDocument();
      // The writer creates a near-empty document with a LECTURE_INFO root, overwriting any
      // existing Scenario.xvl. The file is then reloaded for DOM editing.
      XmlTextWriter writer=new XmlTextWriter(vdsPath, System.Text.Encoding.UTF8);
      writer.WriteStartDocument();
      writer.WriteStartElement("LECTURE_INFO");
      writer.Close();

      doc.Load(vdsPath);
      XmlElement root=doc.DocumentElement;
      root.SetAttribute("CommonDir","Common");
      root.SetAttribute("Title", "");
      root.SetAttribute("Layout", "");
      root.SetAttribute("Version", "1.8");
      if (licInfo != null)
      {
        root.SetAttribute("Info", licInfo);
        // Check is the license text length plus 13, so a 20-character licInfo gives 33.
        root.SetAttribute("Check", (licInfo.Length + 13).ToString());
      }

      XmlElement secNode=doc.CreateElement("SECTION_INFO");
      secNode.SetAttribute("label", "Chủ đề 1");
      root.AppendChild(secNode);

      XmlElement itemNode=doc.CreateElement("ITEM_INFO");
      itemNode.SetAttribute("label", "Mục 1");
      itemNode.SetAttribute("title", "");
      secNode.AppendChild(itemNode);

      XmlElement plgNode=doc.CreateElement("PLUGIN");
      plgNode.SetAttribute("player", axFlash.GetVariable("defPlayer"));
      plgNode.SetAttribute("url", "Common\\"+fileName);
      itemNode.AppendChild(plgNode);

      XmlDocument docPlgNode=new XmlDocument();
      // plgStr comes from the movie; with no resolver, external references in it are not fetched.
      docPlgNode.XmlResolver=null;
      docPlgNode.LoadXml(plgStr);
      XmlNode nd = doc.ImportNode(docPlgNode.DocumentElement, true);
      // The first child of the imported node is the plugin element, and its name decides the
      // filetags rule below.
      string nodeName=nd.FirstChild.Name;
        string usingFile=axFlash.GetVariable("defUsingFile");
        if(usingFile!="")
        {
          ChangeXMLFileInfo((XmlElement)nd.FirstChild, packPath, usingFile);
          string listTypePlugins="TEXT_INFO,TEST_INFO,DRAGDROP_INFO,SCRIPT,QUIZ_INFO,MINDMAP_INFO";
          // filetags is added only when the node name appears nowhere in this comma-separated
          // text.
          if(listTypePlugins.IndexOf(nodeName)==-1) plgNode.SetAttribute("filetags", usingFile);
        }
        // Appending moves the node out of nd, so the next nd.FirstChild is the element that was
        // second, which is handled as extra file data.
        plgNode.AppendChild(nd.FirstChild);
        if (nd.FirstChild.ChildNodes.Count > 0)
        {
          UpdateExtraNodeFiles(nd.FirstChild, packPath);
          plgNode.AppendChild(nd.FirstChild);
        }
        doc.Save(vdsPath);
      }
      catch(Exception e)
      {
        // RetrieveFile throws an empty message when a download is cancelled, so no error box
        // appears. Any failure returns false and leaves whatever was already written.
        if (e.Message != "") Utils.ShowError(e.Message);
        return false;
      }
      return true;
   }
    //-----------------------
   private void RetrieveFile(string srcFile, string destFile)
   {
    // http sources go through a download dialog, and any result other than OK aborts the caller
    // with an empty-message exception.
    if(srcFile.StartsWith("http://"))
    {
      DownloadDlg dlg=new DownloadDlg(srcFile, destFile, "");
      if(dlg.ShowDialog()!=DialogResult.OK) throw(new Exception(""));
      return;
    }
    if(!File.Exists(srcFile)) throw(new Exception("Không tìm thấy file "+srcFile));
    // Existing destinations are overwritten.
    File.Copy(srcFile, destFile, true);
   }
    //------------------------------------
   private void UpdateExtraNodeFiles(XmlNode extraNode, string packPath)
   {
      // Only attributes of the first child whose names start with file_ are copied into Common and
      // rewritten to Common\name. A file already there is reused, so two sources with the same
      // file name share one copy.
      for(int i = 0; i < extraNode.FirstChild.Attributes.Count; i++)
      {
        XmlAttribute attrNode=extraNode.FirstChild.Attributes[i];
        if(!attrNode.Name.StartsWith("file_")) continue;
        string srcFile=attrNode.Value, extraName=Path.GetFileName(srcFile);
        string destFile=packPath+"\\Common\\"+extraName;
        if(!File.Exists(destFile)) RetrieveFile(srcFile, destFile);
        attrNode.Value="Common\\"+extraName;
      }
   }
    //------------------------------------
   private void ChangeXMLFileInfo(XmlElement node, string packPath, string infostr)
   {
     // infostr is a semicolon list of Element.attr items such as IMAGE.src. Each item whose
     // element name matches this node copies the files named by src, src1, src2 and so on into
     // Common and rewrites them to relative paths.
     foreach(string fileInfo in infostr.Split(';'))
     {
       string[] splitInfo=fileInfo.Split('.');
       if(node.Name!=splitInfo[0]) continue;
       string[] arrAttr=GetAttrList(splitInfo[1], node);
       foreach(string localAttr in arrAttr)
       {
        if(localAttr=="") continue;
        string sFile=node.GetAttribute(localAttr);
        if(sFile=="") continue;
        string fileName=Path.GetFileName(sFile);
        string destFile=packPath+"\\Common\\"+fileName;
        if(!File.Exists(destFile)) RetrieveFile(sFile, destFile);
        node.SetAttribute(localAttr, "Common\\"+fileName);
       }
     }
     // Recurses through every child, so matching elements at any depth are rewritten.
     for(int i=0; i<node.ChildNodes.Count; i++) ChangeXMLFileInfo(
       (XmlElement)node.ChildNodes[i], packPath, infostr);
   }
    //-----------------------------------------------
   private string[] GetAttrList(string name, XmlElement node)
   {
     int j;
     int len=name.Length;
     string list="";
     foreach(XmlAttribute attrNode in node.Attributes)
     {
      string attrName=attrNode.Name;
      // Matches the exact name or the name followed by a number: for src, attributes src and src12
      // match but srcUrl does not.
      if(attrName==name || attrName.Length>len &&
       attrName.Substring(0, len)==name && int.TryParse(attrName.Substring(len), out j))
        list+=(list==""?"":",")+attrName;
     }
     // With no match the list is empty and Split returns one empty string, which callers skip.
     return list.Split(',');
   }
    //------------------------------------------------
   public void OpenExternalFile(string sFilter, bool bRead)
   {
    var OpenD=new OpenFileDialog();
    // sFilter must end with a bar when it is not empty, since the catch-all entry is appended
    // directly.
    OpenD.Filter=sFilter+"All Files (*.*)|*.*||";
    if(OpenD.ShowDialog()!=DialogResult.OK) 
    {
      ResponseFlash("Open Cancel", "");
      return;
    }
    // With bRead false only the chosen path is returned; otherwise the whole file text is.
    if(!bRead)
    {
      ResponseFlash("Open OK", OpenD.FileName);
      return;
    }
    ResponseFlash("Read OK", File.ReadAllText(OpenD.FileName));
   }//---------------------
   public void RequestHttp(string url)
   {
     try
     {
       System.Net.HttpWebRequest httpWebRequest =
           (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);
       using(System.Net.WebResponse response = httpWebRequest.GetResponse())
       {
       System.IO.Stream responseStream = response.GetResponseStream();
       System.IO.StreamReader streamReader = new System.IO.StreamReader(responseStream);
       string strRes = streamReader.ReadToEnd();
       streamReader.Close();
       responseStream.Close();
       response.Close();
       // The body is percent-encoded before being handed to the movie, and any exception is
       // reported as Response Failed with its message.
       ResponseFlash("Response OK", Uri.EscapeDataString(strRes));
       }
     }
     catch (Exception exp)
     {
       ResponseFlash("Response Failed", exp.Message);
     }
   }
    //------------------------
   public void axFlash_FSCommand(object sender,
                 AxShockwaveFlashObjects._IShockwaveFlashEvents_FSCommandEvent e)
   {
    if(e.command=="Size")
    {
     // args is width,height; for example, 640,480 sets a 640 by 480 client area centered on the
     // primary screen and adds a fixed border.
     string[] size=e.args.Split(new char[]{','});
     this.ClientSize=new System.Drawing.Size(int.Parse(size[0]), int.Parse(size[1]));
     this.Left = (Screen.PrimaryScreen.Bounds.Width-this.Width)/2;
     this.Top = (Screen.PrimaryScreen.Bounds.Height-this.Height)/2;
     this.FormBorderStyle=FormBorderStyle.FixedDialog;
    }
    if(e.command=="OK")
    {
      string licInfo=Utils.ReadLicenseInfo();
      // Without license info, a top-level call other than Account shows a warning and blocks the
      // UI thread for five seconds before continuing.
      if(licInfo==null && root!="" && command!="Account")
      {
        string messText="Quý vị chưa mua bản quyền sử dụng Violet"+
                  "\nHãy nhấn OK và đợi 5 giây";
        MessageBox.Show(messText, null, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        System.Threading.Thread.Sleep(5000);
      }
      if(command=="Plugin")
      {
        // A failed package build returns early and leaves the dialog open.
        if(!CreateVioletPackage(target, e.args, licInfo)) return;
      }
      else if(target=="internal") DialogTextResult=e.args;
      else if(target=="") Console.WriteLine(e.args);
      else File.WriteAllText(target, e.args);
      this.DialogResult=DialogResult.OK;
      this.Close();
    }
    if(e.command=="Show Message")
    {
     // args is title|text.
     string[] data=e.args.Split(new char[]{'|'});
     MessageBox.Show(data[1], data[0], MessageBoxButtons.OK, MessageBoxIcon.Warning);
     ResponseFlash("OK", "");
    }
    if(e.command=="Show Question")
    {
     string[] data=e.args.Split(new char[]{'|'});
     DialogResult rs=MessageBox.Show(data[1], data[0], MessageBoxButtons.YesNo, MessageBoxIcon.Question);
     if(rs==DialogResult.Yes) ResponseFlash("Yes", "");
     if(rs==DialogResult.No) ResponseFlash("No", "");
    }
    if(e.command=="Show Error")
    {
      MessageBox.Show(e.args, "Lỗi", MessageBoxButtons.OK, MessageBoxIcon.Error);
      Close();
    }
    if(e.command=="Open Dialog")
    {
      string[] arr=e.args.Split(new char[]{'|'});
      // The bar-separated args supply a nested dialog's root, command, param, target and title.
      // Its DialogTextResult is returned when it closes with OK.
      PluginDlg dlg=new PluginDlg(arr);
      bool showRes=dlg.ShowDialog()==DialogResult.OK;
      if(showRes) ResponseFlash("Open OK", dlg.DialogTextResult);
      else ResponseFlash("Open Cancel", "");
    }
    if(e.command=="Open File")
    {
      OpenExternalFile(e.args, false);
    }
    if(e.command=="Open Read File")
    {
      OpenExternalFile(e.args, true);
    }
    if(e.command=="Request Http")
    {
      RequestHttp(e.args);
    }
    if(e.command=="trace") MessageBox.Show(e.args);
    if(e.command=="Close") Close();
   }
  }
}
