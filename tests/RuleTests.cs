using System.Diagnostics;
using System.IO;
using Xunit;

namespace CalreRo.Tests {
  public class RuleTests {
    [Fact]
    public void RefusesToStartBesideAnotherLauncherOrTheGame() {
      using (Client client = new Client()) {
        client.Sign();
        string output, error;
        // FileShare.None keeps the session lock held for the whole run.
        using (new FileStream(Path.Combine(client.Root, ".lormefen-session.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)) {
          Assert.Equal(1, client.Run(out output, out error, "--verify-local"));
          Assert.NotEqual("", error);
        }

        string elsewhere = Path.Combine(client.Root, "outra", "LORMEFEN Jogo.exe"), here = Path.Combine(client.Root, "LORMEFEN Jogo.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(elsewhere));
        File.Copy("/bin/sleep", elsewhere);
        // A process with the same exe name but in another folder does not stop the run.
        using (Process game = Process.Start(elsewhere, "30")) {
          Assert.Equal(0, client.Run(out output, out error, "--verify-local"));
          game.Kill();
        }
        File.Copy("/bin/sleep", here, true);
        // Exit code 1 alone could come from the replaced exe no longer matching its hash. The
        // message checked below pins the cause.
        using (Process game = Process.Start(here, "30")) {
          Assert.Equal(1, client.Run(out output, out error, "--verify-local"));
          game.Kill();
        }
        Assert.Contains("Feche o jogo antes de atualizar.", error);
      }
    }

    [Fact]
    public void RefusesFilesChangedAfterSigning() {
      foreach (string signed in new[] { "updates/channel.json", "updates/manifest.json" }) {
        using (Client client = new Client()) {
          client.Sign();
          // A trailing space keeps the JSON valid, so only the signature can fail.
          client.Write(signed, client.Read(signed) + " ");
          string output, error;
          Assert.Equal(1, client.Run(out output, out error, "--verify-local"));
          Assert.Contains("Assinatura da atualização inválida.", error);
        }
      }
    }

    [Fact]
    public void RefusesOlderReleasesAndUnpinnedManifests() {
      using (Client client = new Client()) {
        string output, error;
        client.Manifest.release = 12;
        client.Sign();
        Assert.Equal(1, client.Run(out output, out error, "--verify-local"));
        Assert.Contains("Atualização antiga recusada.", error);
        // A refused release leaves no receipt.
        Assert.False(client.Exists("updates/installed-receipt.json"));

        client.Manifest.release = 20;
        client.Sign();
        Assert.Equal(0, client.Run(out output, out error, "--verify-local"));
        // Once release 20 has been accepted, 19 is refused, so each accepted release raises the
        // floor.
        client.Manifest.release = 19;
        client.Sign();
        Assert.Equal(1, client.Run(out output, out error, "--verify-local"));
        Assert.Contains("Atualização antiga recusada.", error);

        // The release goes back to 20 so that only the pin can fail.
        client.Manifest.release = 20;
        client.Channel.manifestSha256 = new string('0', 64);
        client.Sign();
        Assert.Equal(1, client.Run(out output, out error, "--verify-only"));
        Assert.Contains("Manifesto não corresponde ao SHA-256 fixado no canal.", error);
      }
    }

    /// <summary>
    /// Each path is listed beside the client exe, init.lua and data/things.dat; an accepted one
    /// is written too. A refused one would pass the allowlist of folders and endings, so each row
    /// rests on the rule it names rather than on the allowlist.
    /// INIT.LUA repeats init.lua in other case; null drops the client exe.
    /// </summary>
    [Theory]
    [InlineData("data/../x", "Caminho fora do pacote")]
    [InlineData("a\\b.dll", "Caminho fora do pacote")]
    [InlineData("C:x.dll", "Caminho fora do pacote")]
    [InlineData("nul.dll", "Caminho fora do pacote")]
    [InlineData("data/aux.txt", "Caminho fora do pacote")]
    [InlineData("other/file", "Caminho fora do pacote")]
    [InlineData("sub/x.dll", "Caminho fora do pacote")]
    [InlineData("data/x.", "Caminho fora do pacote")]
    [InlineData("INIT.LUA", "Entrada inválida ou repetida no manifesto.")]
    [InlineData(null, "Executável não consta no manifesto.")]
    [InlineData("data/x", null)]
    [InlineData("mods/a.lua", null)]
    [InlineData("x.dll", null)]
    [InlineData("init.lua", null)]
    public void ChecksManifestPaths(string path, string refusal) {
      using (Client client = new Client()) {
        // Accepted paths are also written, so the local check passes. Refused paths are only
        // listed, and Assert.Contains ties the failure to the named rule.
        if (path == null) client.Manifest.files.RemoveAll(file => file.path == client.Channel.clientExe);
        else if (refusal == null) client.Put(path, "novo");
        else client.List(path, "novo");
        client.Sign();
        string output, error;
        Assert.Equal(refusal == null ? 0 : 1, client.Run(out output, out error, "--verify-local"));
        if (refusal != null) Assert.Contains(refusal, error);
      }
    }

    [Fact]
    public void RollsBackAnInterruptedApply() {
      using (Client client = new Client()) {
        client.Sign();
        // init.lua existed, so its backup is restored. nova.lua did not exist, so it is deleted
        // and needs no backup file.
        client.Write("updates/recovery/init.bak", "print('ola')");
        client.Write("init.lua", "print('nova')");
        client.Write("modules/nova.lua", "return 1");
        client.Write("updates/pending-update.json", "[{\"path\":\"init.lua\",\"backup\":\"init.bak\",\"existed\":true},{\"path\":\"modules/nova.lua\",\"backup\":\"nova.bak\",\"existed\":false}]");
        string output, error;
        // After the rollback the files match the signed manifest again, so the check exits with 0.
        Assert.Equal(0, client.Run(out output, out error, "--verify-local"));
        Assert.Equal("print('ola')", client.Read("init.lua"));
        Assert.False(client.Exists("modules/nova.lua"));
        Assert.False(client.Exists("updates/pending-update.json"));
      }
    }
  }
}
