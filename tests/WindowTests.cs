using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace CalreRo.Tests {
  public class WindowTests {
    /// <summary>
    /// The window closes only after this exe exits on its own.
    /// </summary>
    static readonly string Stub = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LORMEFEN Jogo.exe");

    /// <summary>Opens the window as Program does and pumps events until the action button is enabled.</summary>
    static UpdateWindow Open(Client client) {
      client.Sign();
      // This runs in the test domain, so the key trusted by the Client constructor is the one in
      // force.
      UpdateWindow window = new UpdateWindow(client.Root, UpdateEngine.ReadChannel(client.Root));
      Button action = Field<Button>(window, "action");
      window.Show();
      // The button is enabled once the check has finished.
      Pump(() => action.Enabled);
      return window;
    }

    static T Field<T>(UpdateWindow window, string name) {
      return (T)typeof(UpdateWindow).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(window);
    }

    static void Pump(Func<bool> done) {
      Stopwatch clock = Stopwatch.StartNew();
      while (!done() && clock.Elapsed < TimeSpan.FromSeconds(30)) {
        // DoEvents handles messages for this thread, which created the window. The final Assert
        // reports a 30-second timeout.
        Application.DoEvents();
        Thread.Sleep(10);
      }
      Assert.True(done());
    }

    [Fact]
    public void JogarStartsTheGameAndClosesWhenItExits() {
      using (Client client = new Client()) {
        File.Copy(Stub, Path.Combine(client.Root, "LORMEFEN Jogo.exe"), true);
        client.List("LORMEFEN Jogo.exe", File.ReadAllText(Stub));
        UpdateWindow window = Open(client);
        Button action = Field<Button>(window, "action");
        Assert.Equal("Jogar", action.Text);
        action.PerformClick();
        Pump(() => window.IsDisposed);
      }
    }

    [Fact]
    public void OffersToCheckAgainOrRetry() {
      using (Client client = new Client()) {
        // Open signs again, so changes made before it take effect.
        client.Manifest.playable = false;
        using (UpdateWindow window = Open(client)) Assert.Equal("Verificar novamente", Field<Button>(window, "action").Text);

        client.Manifest.playable = true;
        // This Client has no manifestUrl, so the diverging file cannot be downloaded.
        client.Write("init.lua", "print('mudou')");
        using (UpdateWindow window = Open(client)) {
          Assert.Equal("Tentar novamente", Field<Button>(window, "action").Text);
          Assert.Equal("Arquivos locais divergem e não há canal de download configurado.", Field<Label>(window, "version").AccessibleDescription);
        }
      }
    }
  }
}
