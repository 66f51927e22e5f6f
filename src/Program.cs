/*
 * Runs the updater either as a console check or as a window, after opening an exclusive lock file
 * in the program folder and refusing to continue while the game executable from that folder is
 * running. With the single argument "--verify-only" or "--verify-local" it runs
 * UpdateEngine.Execute directly and prints each progress report; "--verify-local" first clears the
 * channel's manifest URL and hash. Any exception is written to standard error and gives exit code
 * 1.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace CalreRo {
  internal static class Program {
    [STAThread]
    private static int Main(string[] args) {
      string root=AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
      try {
        // FileShare.None makes a second instance fail here with an IOException, which ends as exit
        // code 1; the lock stays held until Main returns, including for the whole life of the
        // window.
        using(FileStream sessionLock=new FileStream(Path.Combine(root,".lormefen-session.lock"),FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.None)) {
          Process[] runningGames=Process.GetProcessesByName("LORMEFEN Jogo");
          for(int i=0;i<runningGames.Length;i++) {
            Process process=runningGames[i];
            try {
              // Only a process started from this folder's executable blocks the update; a
              // same-named process elsewhere is ignored.
              if(string.Equals(process.MainModule.FileName,Path.Combine(root,"LORMEFEN Jogo.exe"),StringComparison.OrdinalIgnoreCase))
                throw new IOException("Feche o jogo antes de atualizar.");
            } catch(Win32Exception) {
              // If another process's module path cannot be read, the game is not assumed closed
              // and the run stops.
              throw new IOException("Não foi possível verificar se o jogo está fechado.");
            } finally {
              process.Dispose();
            }
          }
          Channel channel=UpdateEngine.ReadChannel(root);
          if(args.Length==1 && (args[0] == "--verify-only" || args[0] == "--verify-local")) {
            if(args[0] == "--verify-local") {
              channel.manifestUrl=null;
              channel.manifestSha256=null;
            }
            string release=new UpdateEngine(root,channel,delegate(string status,int percent) { Console.WriteLine(percent+"% "+status); }).Execute();
            Console.WriteLine("OK "+release);
            return 0;
          }
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          Application.Run(new UpdateWindow(root,channel));
          return 0;
        }
      } catch(Exception error) {
        Console.Error.WriteLine(error);
        // Both verify modes start with "--verify-", so console runs stay silent and only the
        // window mode shows a dialog.
        if(args.Length!=1 || !args[0].StartsWith("--verify-")) MessageBox.Show(error.Message,"Falha na atualização",MessageBoxButtons.OK,MessageBoxIcon.Error);
        return 1;
      }
    }
  }
}
