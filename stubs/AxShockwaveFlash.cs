// Stand-in for the Flash Player ActiveX control, which does not run under Mono. It does not play the movie:
// once Movie is set it reads the movie's actions from standard input, one a line: "command<TAB>args" is
// raised as FSCommand, "name=value" sets a movie variable. What the program hands the player (Movie,
// FlashVars, SetVariable) is printed to standard error as name=value.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;

namespace AxShockwaveFlashObjects
{
  public delegate void _IShockwaveFlashEvents_FSCommandEventHandler(object sender, _IShockwaveFlashEvents_FSCommandEvent e);
  //-----------------
  public class _IShockwaveFlashEvents_FSCommandEvent
  {
    public string command, args;
    public _IShockwaveFlashEvents_FSCommandEvent(string command, string args)
    {
      this.command=command;
      this.args=args;
    }
  }
  //-----------------
  public class AxShockwaveFlash : Control, ISupportInitialize
  {
    public AxHost.State OcxState;
    public event _IShockwaveFlashEvents_FSCommandEventHandler FSCommand;
    private Dictionary<string, string> variables=new Dictionary<string, string>();
    private Timer timer=new Timer();
    private string flashVars, movie;
    private bool closed;
    //-----------------
    public void BeginInit() {}
    public void EndInit() {}
    //-----------------
    public string FlashVars
    {
      get { return flashVars; }
      set { flashVars=value; Console.Error.WriteLine("FlashVars="+value); }
    }
    //-----------------
    public string Movie
    {
      get { return movie; }
      set
      {
        movie=value;
        Console.Error.WriteLine("Movie="+value);
        FindForm().FormClosed+=delegate { closed=true; timer.Stop(); };
        timer.Interval=50;
        timer.Tick+=Play;
        timer.Start();
      }
    }
    //-----------------
    public void SetVariable(string name, string value)
    {
      variables[name]=value;
      Console.Error.WriteLine(name+"="+value);
    }
    //-----------------
    public string GetVariable(string name)
    {
      string value;
      return variables.TryGetValue(name, out value)?value:"";
    }
    //-----------------
    private void Play(object sender, EventArgs e)
    {
      timer.Stop();
      string line=Console.In.ReadLine();
      if(line==null) return;
      int tab=line.IndexOf('\t'), eq=line.IndexOf('=');
      if(tab<0 && eq>0) variables[line.Substring(0, eq)]=line.Substring(eq+1);
      else if(FSCommand!=null) FSCommand(this, new _IShockwaveFlashEvents_FSCommandEvent(
        tab<0?line:line.Substring(0, tab), tab<0?"":line.Substring(tab+1)));
      if(!closed) timer.Start();
    }
  }
}
