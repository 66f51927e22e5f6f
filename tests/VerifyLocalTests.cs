using System.IO;
using Xunit;

namespace CalreRo.Tests {
  public class VerifyLocalTests {
    [Fact]
    public void ChecksTheClientFolderAgainstTheSignedManifest() {
      using (Client client = new Client()) {
        client.Sign();
        string output, error;
        Assert.Equal(0, client.Run(out output, out error, "--verify-local"));
        // The count is three because CalreRo.exe is not in the manifest.
        Assert.Contains("% Conferindo 1/3", output);
        Assert.Contains("OK 1.0.14", output);
        Assert.True(client.Exists("updates/installed-receipt.json"));

        // This is the same length as "coisas" (6 bytes), so only the hash differs.
        client.Write("data/things.dat", "outras");
        Assert.Equal(1, client.Run(out output, out error, "--verify-local"));
        Assert.Contains("Arquivos locais divergem", error);
      }
    }
  }
}
