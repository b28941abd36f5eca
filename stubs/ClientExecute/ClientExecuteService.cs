// Stand-in for two outside servers: the clientExecute service that the client parts call over
// HTTP, and the store's web front end (the SSO portal) that it opens in the browser-client
// window. One HttpListener on 127.0.0.1, at the port ClientExecuteUtilsClass uses. On start it
// writes InstallPath (the installer's part) = its own folder. Actions take "p=key||value" and
// "p=key[]||value" parameters, each value URL-encoded twice in ISO-8859-15, and answer
// "name=value" lines or an XML document. The store is the folder z: of the working directory
// (drive Z:); menus, texts and access rights come from the files beside this program.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Microsoft.Win32;
using velrito.winclient.ClientExecuteUtils;

namespace velrito.winclient.ClientExecute
{
  public class ClientExecuteService
  {
    private static String folder = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
    private static Encoding ENCODING = Encoding.GetEncoding("ISO-8859-15");
    private static String portalUrl;
    private static Hashtable idsByPath = new Hashtable();
    private static Hashtable pathsById = new Hashtable();
    private static int lastId = 0;

    static void Main(string[] args)
    {
      RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\velrito\agceptIT");
      key.SetValue("InstallPath", folder);
      key.Close();

      int port = new ClientExecuteUtilsClass().getPort();
      portalUrl = "http://127.0.0.1:" + port + "/portal/";
      HttpListener listener = new HttpListener();
      listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
      listener.Start();
      Console.WriteLine("clientExecute stand-in listening on 127.0.0.1:" + port + ", InstallPath " + folder);
      while (true)
      {
        ThreadPool.QueueUserWorkItem(answer, listener.GetContext());
      }
    }

    private static void answer(object state)
    {
      HttpListenerContext context = (HttpListenerContext) state;
      // '|' may arrive escaped; real '|' inside values is encoded twice and stays %257C.
      String raw = context.Request.RawUrl.Replace("%7C", "|").Replace("%7c", "|");
      int q = raw.IndexOf('?');
      String action = (q < 0 ? raw : raw.Substring(0, q)).Substring(1);
      String query = q < 0 ? "" : raw.Substring(q + 1);
      String reply;
      String type = "text/plain";
      try
      {
        if (action.StartsWith("portal/"))
        {
          reply = portalPage(action.Substring(7), query);
          type = "text/html";
        }
        else
        {
          reply = execute(action, parameters(action, query));
        }
      }
      catch (Exception e)
      {
        Console.WriteLine("  error: " + e.Message);
        reply = "status=error\nerrorText=" + e.Message.Replace('=', ':').Replace('\n', ' ');
      }
      byte[] body = Encoding.UTF8.GetBytes(reply);
      context.Response.ContentType = type + "; charset=utf-8";
      context.Response.ContentLength64 = body.Length;
      context.Response.OutputStream.Write(body, 0, body.Length);
      context.Response.Close();
    }

    private static String decode(String s)
    {
      return HttpUtility.UrlDecode(s, ENCODING);
    }

    private static Hashtable parameters(String action, String query)
    {
      Hashtable result = new Hashtable();
      StringBuilder line = new StringBuilder(action);
      foreach (String part in query.Split('&'))
      {
        int sep = part.IndexOf("||");
        if (!part.StartsWith("p=") || sep < 0) continue;
        String name = part.Substring(2, sep - 2);
        String value = decode(decode(part.Substring(sep + 2)));
        line.Append(" " + name + "=" + value);
        if (name.EndsWith("[]"))
        {
          name = name.Substring(0, name.Length - 2);
          if (!result.ContainsKey(name)) result[name] = new ArrayList();
          ((ArrayList) result[name]).Add(value);
        }
        else
        {
          result[name] = value;
        }
      }
      Console.WriteLine(line);
      return result;
    }

    private static String execute(String action, Hashtable p)
    {
      switch (action)
      {
        case "getSSOPortalUrl":
          return "ssoPortalUrl=" + portalUrl;
        case "system:isConnected":
          return "isConnected=true";
        case "system:startBrowserClient":
          return startBrowserClient(p);
        case "object:getIdsFromFullPath":
          String path = localPath((String) p["fullPath"]);
          if (!File.Exists(path) && !Directory.Exists(path))
          {
            throw new Exception("no such object: " + p["fullPath"]);
          }
          return "objectId=" + idOf(path) + "\nfolderId=" + idOf(Path.GetDirectoryName(path));
        case "object:uploadFiles":
          return uploadFiles((ArrayList) p["files"], (String) p["dropInfo"]);
        case "object:getContextMenu":
          return File.ReadAllText(Path.Combine(folder, "ContextMenu.xml"));
        case "system:getText":
          Hashtable texts = properties("texts.properties");
          StringBuilder textLines = new StringBuilder();
          foreach (String textKey in (ArrayList) p["textKeys"])
          {
            textLines.Append("texts[]=" + (texts.ContainsKey(textKey) ? texts[textKey] : textKey) + "\n");
          }
          return textLines.ToString();
        case "system:hasParameterAccessIdentifiers":
          Hashtable access = properties("access.properties");
          ArrayList answers = new ArrayList();
          foreach (String identifier in ((String) p["identifiers"]).Split(','))
          {
            answers.Add("true".Equals(access[identifier]) ? "true" : "false");
          }
          return "hasIdentifiers=" + String.Join(",", (String[]) answers.ToArray(typeof(String)));
      }
      throw new Exception("unknown action " + action);
    }

    private static String startBrowserClient(Hashtable p)
    {
      String url = portalUrl + decode((String) p["callUrl"]);
      String exe = Path.Combine(folder, "WindowsBrowserClient.exe");
      if (!File.Exists(exe))
      {
        throw new Exception("WindowsBrowserClient.exe is not in " + folder + ", not opening " + url);
      }
      Console.WriteLine("  starting WindowsBrowserClient on " + url);
      Process.Start(exe, quote(url) + " " + p["width"] + " " + p["height"] + " " + quote((String) p["title"]));
      return "started=true";
    }

    private static String quote(String s)
    {
      return "\"" + s.Replace("\"", "\\\"") + "\"";
    }

    /// <summary>A Windows path (Z:\a\b) as the path of this machine (z:/a/b under the working directory).</summary>
    private static String localPath(String windowsPath)
    {
      String path = windowsPath.Replace('\\', '/');
      if (path.Length > 1 && path[1] == ':')
      {
        path = Char.ToLower(path[0]) + path.Substring(1);
      }
      return Path.GetFullPath(path).TrimEnd('/');
    }

    private static String idOf(String path)
    {
      lock (idsByPath)
      {
        if (!idsByPath.ContainsKey(path))
        {
          lastId++;
          idsByPath[path] = "" + lastId;
          pathsById["" + lastId] = path;
        }
        return (String) idsByPath[path];
      }
    }

    private static String uploadFiles(ArrayList files, String folderId)
    {
      String target = (String) pathsById[folderId];
      if (target == null || !Directory.Exists(target))
      {
        throw new Exception("no such folder: " + folderId);
      }
      StringBuilder reply = new StringBuilder();
      foreach (String file in files)
      {
        String copy = Path.Combine(target, Path.GetFileName(localPath(file)));
        File.Copy(localPath(file), copy, true);
        reply.Append("ids[]=" + idOf(copy) + "\nnames[]=" + Path.GetFileName(copy) + "\n");
      }
      return reply.ToString();
    }

    private static Hashtable properties(String file)
    {
      Hashtable result = new Hashtable();
      foreach (String line in File.ReadAllLines(Path.Combine(folder, file)))
      {
        int eq = line.IndexOf('=');
        if (eq > 0) result[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
      }
      return result;
    }

    /// <summary>A portal page: the action and its decoded parameters, object ids with their paths.</summary>
    private static String portalPage(String page, String query)
    {
      StringBuilder rows = new StringBuilder();
      foreach (String part in query.Split('&'))
      {
        int eq = part.IndexOf('=');
        if (eq < 0) continue;
        String name = part.Substring(0, eq);
        String value = decode(part.Substring(eq + 1));
        int sep = value.IndexOf("||");
        if (name == "p" && sep >= 0)
        {
          name = value.Substring(0, sep);
          value = value.Substring(sep + 2);
        }
        if (name == "objectIds" || name == "objectId" || name == "folderId")
        {
          foreach (String id in value.Split(','))
          {
            if (pathsById.ContainsKey(id)) value += " " + id + ": " + pathsById[id];
          }
        }
        rows.Append("<li>" + HttpUtility.HtmlEncode(name) + " = " + HttpUtility.HtmlEncode(value) + "</li>\n");
      }
      Console.WriteLine("portal page " + page + " " + query);
      return "<html><head><title>" + page + "</title></head><body>\n<h1>" + page + "</h1>\n<ul>\n" + rows + "</ul>\n</body></html>\n";
    }
  }
}
