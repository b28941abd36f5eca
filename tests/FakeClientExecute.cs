/*
 * Plays the clientExecute service for the tests and sets up the environment they share. Parallel
 * runs are off for the assembly because every test uses the same client.port file, temporary root
 * and registry. Each FakeClientExecute calls TestSetup.Ensure, starts listening and only then
 * writes client.port, so a client reading the port finds a listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using velrito.winclient.ClientExecuteUtils;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Security.Tests
{
  /// <summary>Plays the clientExecute service on a free port written to client.port, records
  /// each call (action and twice-decoded parameters) and answers with the test's function.</summary>
  public class FakeClientExecute : IDisposable
  {
    /// <summary>
    /// Parallel lists: one request's action and parameters sit at the same index, both added under
    /// the lock on calls.
    /// </summary>
    public readonly List<string> actions = new List<string>();
    public readonly List<Hashtable> calls = new List<Hashtable>();
    private readonly Func<string, Hashtable, string> answer;
    private readonly HttpListener listener = new HttpListener();
    public readonly int port;

    public FakeClientExecute(Func<string, Hashtable, string> answer)
    {
      TestSetup.Ensure();
      this.answer = answer;
      port = FreePort();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      File.WriteAllText(Path.Combine(ClientExecuteUtilsClass.getAppPath(), "client.port"), " " + port + "\n");
      new Thread(Serve) { IsBackground = true }.Start();
    }

    /// <summary>
    /// Binds loopback port 0 so the system picks an unused port, reads it and releases it for the
    /// caller.
    /// </summary>
    public static int FreePort()
    {
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int free = ((IPEndPoint) probe.LocalEndpoint).Port;
      probe.Stop();
      return free;
    }

    private void Serve()
    {
      try
      {
        // Ends when Dispose closes the listener and GetContext throws; the empty catch then ends
        // the thread quietly.
        while (true)
        {
          HttpListenerContext context = listener.GetContext();
          // RawUrl keeps the client's escapes; only escaped pipes are restored, so each
          // p=name||value part can be split at '||'.
          string raw = context.Request.RawUrl.Replace("%7C", "|").Replace("%7c", "|");
          int q = raw.IndexOf('?');
          string action = (q < 0 ? raw : raw.Substring(0, q)).Substring(1);
          Hashtable p = new Hashtable();
          foreach (string part in (q < 0 ? "" : raw.Substring(q + 1)).Split('&'))
          {
            int sep = part.IndexOf("||");
            if (sep < 0) continue;
            // Skips the "p=" before the name.
            string name = part.Substring(2, sep - 2);
            // The value was escaped twice, so it is decoded twice.
            string value = Decode(Decode(part.Substring(sep + 2)));
            if (name.EndsWith("[]"))
            {
              name = name.Substring(0, name.Length - 2);
              // Repeated name[] entries are joined with commas, so files[]=a and files[]=b give
              // files=a,b.
              p[name] = p.ContainsKey(name) ? ((string) p[name]) + "," + value : value;
            }
            else p[name] = value;
          }
          string reply;
          lock (calls)
          {
            actions.Add(action);
            calls.Add(p);
            reply = answer(action, p);
          }
          byte[] body = Encoding.UTF8.GetBytes(reply);
          context.Response.ContentLength64 = body.Length;
          context.Response.OutputStream.Write(body, 0, body.Length);
          context.Response.Close();
        }
      }
      catch (Exception) { }
    }

    public static string Decode(string s)
    {
      return HttpUtility.UrlDecode(s, Encoding.GetEncoding("ISO-8859-15"));
    }

    public Hashtable Call(string action)
    {
      // Parameters of the first call with this action; with none, IndexOf gives -1 and the indexer
      // throws.
      return calls[actions.IndexOf(action)];
    }

    public void Dispose()
    {
      listener.Close();
    }
  }

  /// <summary>Moves the app folder and Mono's registry into a fresh temporary folder and sets
  /// InstallPath, as the installer does, before any part is constructed.</summary>
  public static class TestSetup
  {
    /// <summary>
    /// A new Guid per run keeps runs apart in files and registry.
    /// </summary>
    public static readonly string root = Path.Combine(Path.GetTempPath(), "security-tests-" + Guid.NewGuid());

    static TestSetup()
    {
      // Must be set before the first registry access or app path lookup, which is why this runs in
      // the static constructor.
      Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(root, "registry"));
      RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\velrito\agceptIT");
      key.SetValue("InstallPath", Path.Combine(root, "install"));
      key.Close();
    }

    /// <summary>
    /// Empty; calling it is enough to run the static constructor.
    /// </summary>
    public static void Ensure() { }
  }
}
