/*
 * Entry point: it exits at once if another instance already holds the single-instance lock,
 * otherwise it runs the tray context until exit. Unhandled errors are shown in a message box, and
 * the lock is always released.
 */
using System;
using System.Windows.Forms;
using MutexManager;
using log4net;

namespace iBlockGateway
{
  static class Program
  {
    /// <summary>
    /// The main entry point for the application.
    /// </summary>
    [STAThread]
    static void Main()
    {
      if(!SingleInstance.Start())
      {
        return;
      }

      // Applies log4net's basic console configuration, so the context's logger has an output.
      log4net.Config.BasicConfigurator.Configure();
      
      Application.EnableVisualStyles();
      Application.SetCompatibleTextRenderingDefault(false);
      
      try
      {
        var context = new IBlockApplicationContext();

        Application.Run(context);

      }
      catch (Exception e)
      {
        MessageBox.Show(e.Message, "Program Terminated Unexpectedly", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
      finally
      {
        SingleInstance.Stop();
      }

    }
    
    
  }
}
