using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace CalreRo.Tests {
  public class DownloadTests {
    /// <summary>The update server on 127.0.0.1: serves Files by unescaped path, 404 otherwise.</summary>
    sealed class Server : IDisposable {
      internal readonly Dictionary<string, string> Files = new Dictionary<string, string>();
      internal readonly string Url;
      readonly HttpListener listener = new HttpListener();

      internal Server() {
        // Port 0 lets the system pick a free port. The probe is stopped so that HttpListener can
        // take that port.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        new Thread(Serve) { IsBackground = true }.Start();
      }

      internal void Publish(Manifest manifest) {
        Files["/manifest.json"] = Client.Json(manifest);
        Files["/manifest.json.sig"] = Client.Signature(Files["/manifest.json"]);
      }

      void Serve() {
        try {
          while (true) {
            HttpListenerContext context = listener.GetContext();
            string content;
            // RawUrl keeps percent escapes. Unescaping it lets a request for "modules/a b#c.lua"
            // find its entry.
            if (Files.TryGetValue(Uri.UnescapeDataString(context.Request.RawUrl), out content)) {
              byte[] body = Encoding.UTF8.GetBytes(content);
              context.Response.OutputStream.Write(body, 0, body.Length);
            } else context.Response.StatusCode = 404;
            context.Response.Close();
          }
        } catch (Exception) { }
      }

      public void Dispose() { listener.Close(); }
    }

    /// <summary>
    /// The local file is left unchanged, so disk differs from the manifest and the file has to be
    /// downloaded.
    /// </summary>
    static void Change(Client client, Server server, string path, string content) {
      client.List(path, content);
      server.Files["/files/" + path] = content;
    }

    static Client Development(Server server) {
      Client client = new Client();
      client.Channel.manifestUrl = server.Url + "manifest.json";
      client.Channel.allowDevelopmentHttp = true;
      client.Manifest.baseUrl = server.Url + "files/";
      return client;
    }

    [Fact]
    public void DownloadsAndAppliesChangedFiles() {
      using (Server server = new Server())
      using (Client client = Development(server)) {
        Change(client, server, "init.lua", "print('nova')");
        // The space and # only reach the server intact if the request URL escapes them.
        Change(client, server, "modules/a b#c.lua", "return 1");
        server.Publish(client.Manifest);
        client.Sign();
        string output, error;
        Assert.Equal(0, client.Run(out output, out error, "--verify-only"));
        Assert.Contains("OK 1.0.14", output);
        Assert.Equal("print('nova')", client.Read("init.lua"));
        Assert.Equal("return 1", client.Read("modules/a b#c.lua"));
        Assert.True(client.Exists("updates/installed-receipt.json"));
        Assert.False(client.Exists("updates/pending-update.json"));
      }
    }

    [Fact]
    public void RefusesBadDownloadsAndOrigins() {
      using (Server server = new Server())
      using (Client client = Development(server)) {
        string output, error;
        Change(client, server, "init.lua", "print('nova')");
        Change(client, server, "data/things.dat", "novas");
        // This is the same length as "novas" (5 bytes), so only the hash can show the change.
        server.Files["/files/data/things.dat"] = "nov0s";
        server.Publish(client.Manifest);
        client.Sign();
        Assert.Equal(1, client.Run(out output, out error, "--verify-only"));
        Assert.Contains("SHA-256 incorreto: data/things.dat", error);
        // init.lua downloaded correctly but still holds the old text, so nothing is applied when
        // any single download fails.
        Assert.Equal("print('ola')", client.Read("init.lua"));
        Assert.Equal("coisas", client.Read("data/things.dat"));
        Assert.False(client.Exists("updates/pending-update.json"));

        client.Manifest.baseUrl = server.Url.Replace("127.0.0.1", "localhost") + "files/";
        server.Publish(client.Manifest);
        Assert.Equal(1, client.Run(out output, out error, "--verify-only"));
        Assert.Contains("Origem de arquivos incompatível com o manifesto.", error);

        // The first URL pairs the development flag with a non-loopback host. The second is
        // loopback HTTP without the flag. Both are refused.
        foreach (string url in new[] { "http://updates.invalid/manifest.json", server.Url + "manifest.json" }) {
          client.Channel.manifestUrl = url;
          client.Channel.allowDevelopmentHttp = url.Contains("invalid");
          client.Sign();
          Assert.Equal(1, client.Run(out output, out error, "--verify-only"));
          Assert.Contains("URL de atualização inválida.", error);
        }
      }
    }
  }
}
