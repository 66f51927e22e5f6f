using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

// One test at a time: Main looks at every process named after the game, and the window needs the
// one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalreRo.Tests {
  /// <summary>
  /// A client folder in a temp dir: CalreRo.exe, a client exe, init.lua and a file under data/,
  /// listed in a manifest that Sign() signs with the tests' own key pair, made at run time.
  /// </summary>
  public sealed class Client : IDisposable {
    static readonly RSACryptoServiceProvider Key = new RSACryptoServiceProvider(2048);
    static readonly string PublicKey = Key.ToXmlString(false);
    internal readonly string Root = Path.Combine(Path.GetTempPath(), "calrero-" + Guid.NewGuid().ToString("N"));
    internal readonly Channel Channel = new Channel { title = "Teste", clientExe = "LORMEFEN Jogo.exe" };
    internal readonly Manifest Manifest = new Manifest { version = "1.0.14", release = 14, playable = true, files = new List<ManifestFile>() };

    internal Client() {
      Runner.Trust(PublicKey);
      Directory.CreateDirectory(Path.Combine(Root, "updates"));
      File.Copy(typeof(Channel).Assembly.Location, Path.Combine(Root, "CalreRo.exe"));
      Put("LORMEFEN Jogo.exe", "jogo");
      Put("init.lua", "print('ola')");
      Put("data/things.dat", "coisas");
    }

    /// <summary>Writes a client file and lists it in the manifest.</summary>
    internal void Put(string path, string content) {
      Write(path, content);
      List(path, content);
    }

    /// <summary>Lists a file in the manifest, in place of an earlier entry for its path.</summary>
    internal void List(string path, string content) {
      Manifest.files.RemoveAll(file => file.path == path);
      Manifest.files.Add(Entry(path, content));
    }

    internal void Write(string path, string content) {
      string full = Path.Combine(Root, path);
      Directory.CreateDirectory(Path.GetDirectoryName(full));
      File.WriteAllText(full, content);
    }

    internal string Read(string path) { return File.ReadAllText(Path.Combine(Root, path)); }

    internal bool Exists(string path) { return File.Exists(Path.Combine(Root, path)); }

    internal static ManifestFile Entry(string path, string content) {
      byte[] bytes = Encoding.UTF8.GetBytes(content);
      using (SHA256 sha = SHA256.Create())
        return new ManifestFile { path = path, sha256 = BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(), size = bytes.Length };
    }

    /// <summary>Writes and signs updates/channel.json and updates/manifest.json.</summary>
    internal void Sign() {
      SignAs("updates/channel.json", Json(Channel));
      SignAs("updates/manifest.json", Json(Manifest));
    }

    internal void SignAs(string path, string json) {
      Write(path, json);
      Write(path + ".sig", Signature(json));
    }

    internal static string Signature(string text) { return Convert.ToBase64String(Key.SignData(Encoding.UTF8.GetBytes(text), "SHA256")); }

    internal static string Json(object value) { return new JavaScriptSerializer().Serialize(value); }

    /// <summary>Runs Program.Main in a domain whose base directory is the client folder.</summary>
    internal int Run(out string output, out string error, params string[] args) {
      AppDomain domain = AppDomain.CreateDomain("client", null, new AppDomainSetup { ApplicationBase = Root });
      try {
        Runner runner = (Runner)domain.CreateInstanceFromAndUnwrap(typeof(Runner).Assembly.Location, typeof(Runner).FullName);
        return runner.Main(PublicKey, args, out output, out error);
      } finally {
        AppDomain.Unload(domain);
      }
    }

    public void Dispose() {
      try { Directory.Delete(Root, true); } catch (IOException) { }
    }
  }

  public sealed class Runner : MarshalByRefObject {
    internal static void Trust(string key) {
      typeof(BetaTrust).GetField("PublicKey", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, key);
    }

    public int Main(string key, string[] args, out string output, out string error) {
      Trust(key);
      StringWriter outWriter = new StringWriter(), errorWriter = new StringWriter();
      Console.SetOut(outWriter);
      Console.SetError(errorWriter);
      int code = (int)typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic).Invoke(null, new object[] { args });
      output = outWriter.ToString();
      error = errorWriter.ToString();
      return code;
    }
  }
}
