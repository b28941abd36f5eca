/*
 * Drives ClientExecuteUtilsClass against FakeClientExecute. The fake listens on the port named in
 * client.port in the app folder, records each request's action and twice-decoded parameters, and
 * answers with the lambda a test passes in. The tests cover how parameters are encoded and how
 * replies are parsed into a Hashtable. They also cover connection errors when nothing listens or
 * the answer comes too late, the portal lookup before the browser client starts, and resolving
 * full paths to ids. Settings read from files and the registry, and the two log files, are checked
 * as well. TestSetup.Ensure has to run before any path is read.
 */
using System;
using System.Collections;
using System.IO;
using System.Threading;
using velrito.winclient.ClientExecuteUtils;
using Xunit;

namespace Security.Tests
{
  public class ClientExecuteUtilsTests
  {
    /// <summary>
    /// Reply line the fake gives for getSSOPortalUrl; the browser-client starts look the portal up
    /// before their own call.
    /// </summary>
    private const string portal = "ssoPortalUrl=http://127.0.0.1/portal/";

    [Fact]
    public void CallSendsStringAndArrayParametersEncodedTwiceAndParsesTheReply()
    {
      // Of these lines, count=2 and the two ids[] lines survive, as "2" and the array {"7","9"}.
      // note=a=b, whose value holds a second '=', is left out, and so is noEquals, which has none.
      // With the added status, the result holds three keys.
      using (FakeClientExecute service = new FakeClientExecute((a, p) => "count=2\nids[]=7\nids[]=9\nnote=a=b\nnoEquals\n"))
      {
        Hashtable parameter = new Hashtable();
        parameter.Add("name", "Grüße & |x|");
        // An array goes out as repeated entries whose names end in [], which the fake joins with
        // commas. The umlauts, '&', '|', space and '+' in these values must all survive the double
        // encoding.
        parameter.Add("files", new string[] { "Z:\\a b.txt", "c+d" });
        Hashtable result = new ClientExecuteUtilsClass().callClientExecuteFunction(parameter, "object:test");

        Assert.Equal("object:test", service.actions[0]);
        Assert.Equal("Grüße & |x|", service.calls[0]["name"]);
        Assert.Equal("Z:\\a b.txt,c+d", service.calls[0]["files"]);
        Assert.Equal("ok", result["status"]);
        Assert.Equal("2", result["count"]);
        Assert.Equal(new string[] { "7", "9" }, (string[]) result["ids"]);
        Assert.False(result.ContainsKey("note"));
        Assert.Equal(3, result.Count);
      }
    }

    [Fact]
    public void XmlAndErrorRepliesAndTheStatusWindowVariant()
    {
      string xml = "<?xml version=\"1.0\"?><a>x=y</a>";
      // "text=" plus 1016 'x' puts the two UTF-8 bytes of ü at bytes 1023 and 1024, so a 1024-byte
      // read ends inside that character.
      string text = new string('x', 1016) + "Grüße";
      // Answers by action: a raw XML document, an error reply with a names[] array, the long text
      // reply, and a texts[] line for anything else.
      using (FakeClientExecute service = new FakeClientExecute((a, p) => a == "xml" ? xml : a == "fails" ? "status=error\nerrorText=denied\nnames[]=n1\n" : a == "text" ? "text=" + text : "texts[]=t"))
      {
        ClientExecuteUtilsClass utils = new ClientExecuteUtilsClass();
        Hashtable result = utils.callClientExecuteFunction(new Hashtable(), "xml");
        Assert.Equal(xml, result["xml"]);
        Assert.False(result.ContainsKey("status"));

        result = utils.callClientExecuteFunction(new Hashtable(), "fails");
        Assert.Equal("error", result["status"]);
        Assert.Equal("denied", result["errorText"]);

        Hashtable parameter = new Hashtable();
        parameter.Add("list", new string[] { "ä" });
        result = utils.callClientExecuteWithStatusWindow(parameter, "fails");
        Assert.Equal("ä", service.calls[2]["list"]);
        Assert.Equal("error", result["status"]);
        Assert.Equal(new string[] { "n1" }, (string[]) result["names"]);

        // Each reply is closed once read, so calls after the runtime's two connections still reach the service.
        for (int i = 0; i < 3; i++) Assert.Equal("ok", utils.callClientExecuteWithStatusWindow(new Hashtable(), "system:getText")["status"]);
        // Two calls to fails, one to xml and the three in the loop make six.
        Assert.Equal(6, service.calls.Count);

        // The reply is read as UTF-8, also where a character is split between two reads.
        Assert.Equal(text, utils.callClientExecuteWithStatusWindow(new Hashtable(), "text")["text"]);
      }
    }

    [Fact]
    public void NoServiceOrNoAnswerInTimeGivesConnectionError()
    {
      // Runs TestSetup's static constructor so the app folder and registry sit in the temporary
      // root before getAppPath is called.
      TestSetup.Ensure();
      ClientExecuteUtilsClass utils = new ClientExecuteUtilsClass();
      // FreePort releases the port it found, so client.port now names a port with no listener.
      File.WriteAllText(Path.Combine(ClientExecuteUtilsClass.getAppPath(), "client.port"), "" + FakeClientExecute.FreePort());
      foreach (Hashtable result in new Hashtable[] {
        utils.callClientExecuteFunction(new Hashtable(), "system:isConnected"),
        utils.callClientExecuteWithStatusWindow(new Hashtable(), "system:isConnected") })
      {
        Assert.Equal("error", result["status"]);
        Assert.Equal("true", result["connectionError"]);
        Assert.NotEmpty((string) result["errorText"]);
      }

      using (FakeClientExecute service = new FakeClientExecute((a, p) => { Thread.Sleep(1500); return "isConnected=true"; }))
      {
        // A timeout of 300 is far below the 1500 ms the fake sleeps, so even an answer that does
        // arrive counts as a connection error.
        utils.timeout = 300;
        Hashtable result = utils.callClientExecuteFunction(new Hashtable(), "system:isConnected");
        Assert.Equal("error", result["status"]);
        Assert.Equal("true", result["connectionError"]);
      }
    }

    [Fact]
    public void StartBrowserClientFetchesThePortalOnceThenStartsTheClientEachTime()
    {
      using (FakeClientExecute service = new FakeClientExecute((a, p) => a == "getSSOPortalUrl" ? portal : "started=true"))
      {
        ClientExecuteUtilsClass utils = new ClientExecuteUtilsClass();
        // The call URL holds '?', '&', '||' and a space; after the fake's two decodings it must be
        // decoded once more to come back unchanged.
        Hashtable first = utils.startWindowsBrowserClient("executeAction.do?parameterIdentifier=x&p=a||b c", "demo", 550, 450, "T");
        // The second start uses the same object, and the action list shows the portal is looked up
        // only for the first.
        Hashtable second = utils.startWindowsBrowserClient("other.do", "demo", 0, 0, " ");

        Assert.Equal(new[] { "getSSOPortalUrl", "system:startBrowserClient", "system:startBrowserClient" }, service.actions);
        Assert.Equal("demo", service.calls[0]["userName"]);
        Hashtable start = service.calls[1];
        Assert.Equal("executeAction.do?parameterIdentifier=x&p=a||b c", FakeClientExecute.Decode((string) start["callUrl"]));
        Assert.Equal("550", start["width"]);
        Assert.Equal("450", start["height"]);
        Assert.Equal("T", start["title"]);
        Assert.Equal("ok", first["status"]);
        Assert.Equal("ok", second["status"]);
      }
    }

    [Fact]
    public void StartBrowserClientOpensNothingWhenThePortalLookupFails()
    {
      using (FakeClientExecute service = new FakeClientExecute((a, p) => "status=error\nerrorText=no portal"))
      {
        Hashtable result = new ClientExecuteUtilsClass().startWindowsBrowserClient("x.do", "demo", 1, 1, "T");
        // No start follows the failed lookup, and its error text is what the caller gets.
        Assert.Equal(new[] { "getSSOPortalUrl" }, service.actions);
        Assert.Equal("no portal", result["errorText"]);
      }
    }

    /// <summary>
    /// Gives the folder objectId 10, and its two files objectIds 11 and 12 with folderId 10. Any
    /// other path gets an error naming it; getSSOPortalUrl sends no fullPath and so reaches the
    /// portal line.
    /// </summary>
    private static string Ids(string action, Hashtable p)
    {
      switch ((string) p["fullPath"] ?? "")
      {
        case "Z:\\docs": return "objectId=10\nfolderId=1";
        case "Z:\\docs\\a.txt": return "objectId=11\nfolderId=10";
        case "Z:\\docs\\b.txt": return "objectId=12\nfolderId=10";
      }
      return action == "getSSOPortalUrl" ? portal : "status=error\nerrorText=unknown " + p["fullPath"];
    }

    [Fact]
    public void WithIdentifierResolvesEachPathAndTheFolderToIds()
    {
      using (FakeClientExecute service = new FakeClientExecute(Ids))
      {
        ClientExecuteUtilsClass utils = new ClientExecuteUtilsClass();
        // Z:\missing fails and is skipped; the two found files give objectIds and objectId 11,12,
        // and their shared folder gives folderId 10.
        utils.startWindowsBrowserClientWithIdentifier("parameter.Info", "Z:\\docs\\a.txt|Z:\\missing|Z:\\docs\\b.txt", "demo", 550, 450, " ");
        Assert.Equal("executeAction.do?parameterIdentifier=parameter.Info&p=objectIds||11,12&p=objectId||11,12&p=folderId||10",
                     FakeClientExecute.Decode((string) service.Call("system:startBrowserClient")["callUrl"]));
        Assert.Equal("demo", service.calls[0]["userName"]);

        service.actions.Clear();
        service.calls.Clear();
        // With a folder path as third argument only that folder is looked up, and the URL carries
        // just its folderId.
        utils.startWindowsBrowserClientWithIdentifier("parameter.Search", null, "Z:\\docs", "demo", 0, 0, " ");
        Assert.Equal("Z:\\docs", service.calls[0]["fullPath"]);
        Assert.Equal("executeAction.do?parameterIdentifier=parameter.Search&p=folderId||10",
                     FakeClientExecute.Decode((string) service.Call("system:startBrowserClient")["callUrl"]));

        utils.startWindowsBrowserClientWithIdentifier("parameter.List", "demo", 1, 1, "T");
        Assert.Equal("executeAction.do?parameterIdentifier=parameter.List",
                     FakeClientExecute.Decode((string) service.calls[service.calls.Count - 1]["callUrl"]));
      }
    }

    [Fact]
    public void WithIdentifierReturnsTheLastLookupWhenNothingResolves()
    {
      using (FakeClientExecute service = new FakeClientExecute(Ids))
      {
        // Neither path resolves, so only the two lookups are made, with no portal lookup and no
        // start. The result is the second lookup's error, not the first's.
        Hashtable result = new ClientExecuteUtilsClass().startWindowsBrowserClientWithIdentifier(
          "parameter.Info", "Z:\\gone.txt|Z:\\missing", "demo", 550, 450, " ");
        Assert.Equal(new[] { "object:getIdsFromFullPath", "object:getIdsFromFullPath" }, service.actions);
        Assert.Equal("error", result["status"]);
        Assert.Equal("unknown Z:\\missing", result["errorText"]);
      }
    }

    [Fact]
    public void SettingsComeFromTheAppFolderAndTheRegistry()
    {
      TestSetup.Ensure();
      string app = ClientExecuteUtilsClass.getAppPath();
      ClientExecuteUtilsClass utils = new ClientExecuteUtilsClass();
      Assert.Equal(Path.Combine(TestSetup.root, "install"), utils.getInstallPath());

      // Spaces and the line break are trimmed; text that is no number, and a missing file, both
      // give 9988.
      File.WriteAllText(Path.Combine(app, "client.port"), " 4711\r\n");
      Assert.Equal(4711, utils.getPort());
      File.WriteAllText(Path.Combine(app, "client.port"), "port");
      Assert.Equal(9988, utils.getPort());
      File.Delete(Path.Combine(app, "client.port"));
      Assert.Equal(9988, utils.getPort());

      // The user name file is trimmed the same way; without it, the Windows Forms system user name
      // is used.
      File.WriteAllText(Path.Combine(app, ".winclient.user"), " anna\r\n");
      Assert.Equal("anna", ClientExecuteUtilsClass.getUserName());
      File.Delete(Path.Combine(app, ".winclient.user"));
      Assert.Equal(System.Windows.Forms.SystemInformation.UserName, ClientExecuteUtilsClass.getUserName());
    }

    [Fact]
    public void LogsOnlyWhileTheirCfgExistsButExceptionsAlways()
    {
      TestSetup.Ensure();
      string app = ClientExecuteUtilsClass.getAppPath();
      string logFile = Path.Combine(app, "ClientExecuteUtils.log");
      // No log file exists without ClientExecuteUtilsLog.cfg. An empty cfg switches logging on and
      // deleting it switches it off, so only the two middle messages are written.
      ClientExecuteUtilsClass.log("unlogged");
      Assert.False(File.Exists(logFile));
      File.WriteAllText(Path.Combine(app, "ClientExecuteUtilsLog.cfg"), "");
      ClientExecuteUtilsClass.log("first");
      ClientExecuteUtilsClass.log("second");
      File.Delete(Path.Combine(app, "ClientExecuteUtilsLog.cfg"));
      ClientExecuteUtilsClass.log("unlogged");
      string[] lines = File.ReadAllLines(logFile);
      Assert.Equal(2, lines.Length);
      Assert.EndsWith(": first", lines[0]);

      string exceptionFile = Path.Combine(app, "ClientExecuteException.log");
      File.Delete(exceptionFile);
      ClientExecuteUtilsClass.logException("Exception (1): ", new InvalidOperationException("broken"));
      string entry = File.ReadAllText(exceptionFile);
      DateTime stamp;
      // The exception entry starts with a parseable timestamp, then ": ", the prefix, a space and
      // the exception message, whether or not the cfg exists.
      Assert.True(DateTime.TryParse(entry.Substring(0, entry.IndexOf(": Exception (1):  broken")), out stamp));
    }
  }
}
