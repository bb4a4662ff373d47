/*
 * Downloads one file from a URL to a local path inside a small fixed modal dialog with a label and
 * a progress bar. The constructor only stores source and destination. The download starts once the
 * form is shown, and progress events move the bar. On completion, setting DialogResult closes the
 * dialog: OK on success, or Cancel after the error is shown through Utils.ShowError.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;
using System.Net;

namespace PluginEditor
{
  public class DownloadDlg : Form
  {
   private Label label;
   private ProgressBar progressBar;
   private string srcFile, destFile;
   //------------------------------
   private void InitializeComponent()
   {
      this.label = new System.Windows.Forms.Label();
      this.progressBar = new System.Windows.Forms.ProgressBar();
      this.SuspendLayout();
      this.label.Location = new System.Drawing.Point(12, 9);
      this.label.Size = new System.Drawing.Size(360, 20);
      this.progressBar.Location = new System.Drawing.Point(12, 32);
      this.progressBar.Size = new System.Drawing.Size(360, 23);
      this.ClientSize = new System.Drawing.Size(384, 67);
      this.Controls.Add(this.label);
      this.Controls.Add(this.progressBar);
      this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
      this.MaximizeBox = false;
      this.MinimizeBox = false;
      this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
      this.Text = "Tải file";
      this.Shown += new System.EventHandler(this.DownloadDlg_Shown);
      this.ResumeLayout(false);
   }
    //-------------------------------------
   public DownloadDlg(string srcFile, string destFile, string text)
   {
     InitializeComponent();
     this.srcFile=srcFile;
     this.destFile=destFile;
     // An empty text falls back to the source's file name, so a source ending in /web.png shows
     // web.png.
     label.Text=text!=""?text:Path.GetFileName(srcFile);
   }
    //----------------------------
   private void DownloadDlg_Shown(object sender, EventArgs e)
   {
     WebClient webClient=new WebClient();
     webClient.DownloadProgressChanged+=delegate(object s, DownloadProgressChangedEventArgs a)
     {
       progressBar.Value=a.ProgressPercentage;
     };
     webClient.DownloadFileCompleted+=new AsyncCompletedEventHandler(this.webClient_DownloadFileCompleted);
     webClient.DownloadFileAsync(new Uri(srcFile), destFile);
   }
    //----------------------------
   private void webClient_DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
   {
     if(e.Error!=null) Utils.ShowError(e.Error.Message);
     this.DialogResult=e.Error==null?DialogResult.OK:DialogResult.Cancel;
   }
  }
}
