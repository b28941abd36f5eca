/*
 * Wraps calls to a helper process listening on the local machine's loopback address, sending each
 * call as an HTTP GET whose path is the action name and whose query carries the parameters, then
 * turning the reply lines of name=value into a Hashtable. The port comes from a file in a per-user
 * application-data folder and falls back to a default. The same folder holds the optional trace
 * log, the exception log and a file that can override the user name. The browser-client methods
 * chain these calls: they resolve file-system paths to object ids, build a page address from them,
 * and finally ask the helper to open that page.
 */
using System;
using System.Collections;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Web;
using System.Text;
using System.Net;
using System.Threading;


namespace velrito.winclient.ClientExecuteUtils
{
  /// <summary>
  /// This class provides methods to execute server methods for the
  /// running clientExecute application.
  /// </summary>
  public class ClientExecuteUtilsClass
  {
    /// <summary>
    /// Filled by the first successful startWindowsBrowserClient lookup and then reused, so later
    /// calls skip the getSSOPortalUrl round trip.
    /// </summary>
    private String ssoPortalUrl;
    private String installPath;
    /// <summary>
    /// Code page for encode and for reading the user-override file; the static encoding object
    /// below is built from it once.
    /// </summary>
    private static String ENCODING_STRING = "ISO-8859-15";
    private static System.Text.Encoding ENCODING = System.Text.Encoding.GetEncoding(ENCODING_STRING);

    /// <summary>
    /// Request timeout in milliseconds for callClientExecuteFunction; -1 leaves the HttpWebRequest
    /// default in place unless a caller passes noTimeout.
    /// </summary>
    public int timeout = -1;

    /// <summary>
    /// This constructor must be called before working with this class.
    /// </summary>
    public ClientExecuteUtilsClass()
    {
      // Loads the install path from the registry; a failure is reported in a message box and does
      // not stop construction.
      init();
    }

    /// <summary>
    /// This method returns the actual port used to communicate with
    /// the clientExecute application.
    /// </summary>
    public int getPort()
    {
      // Read on every call rather than cached, so a changed port file takes effect on the next
      // request.
      String conf = getAppPath();

      int port = -1;

      // An unreadable file or text that is not an integer is swallowed and leaves port at -1,
      // which then selects the default below.
      if(File.Exists(conf + @"\client.port"))
      {
        try
        {
          StreamReader sr = new StreamReader(conf + @"\client.port");
          String data = sr.ReadToEnd();
          data = data.Trim();
          sr.Close();
          port = Int32.Parse( data );
        }
        catch (Exception)
        {
        }
      }

      // A file that holds -1 also ends up here and gets the default.
      if(port == -1)
      {
        // use default port
        port = 9988;
      }

      return port;
    }

    /// <summary>
    /// Shared by log and logException so their file appends from different threads in this process
    /// do not interleave.
    /// </summary>
    private static Object lockObj = new Object();

    /// <summary>
    /// Always echoes to the console; the file write happens only while a ClientExecuteUtilsLog.cfg
    /// marker file exists in the app folder.
    /// </summary>
    public static void log(String msg)
    {
      lock(lockObj) 
      {
        Console.WriteLine(msg);
        String conf = getAppPath();

        if(File.Exists(conf + @"\ClientExecuteUtilsLog.cfg"))
        {
          FileStream fs = File.OpenWrite(conf + @"\ClientExecuteUtils.log");
          // OpenWrite does not truncate, so seeking to the end turns the write into an append.
          fs.Seek(fs.Length, SeekOrigin.Begin);

          // ASCII encoding turns any non-ASCII character in the message into a question mark.
          ASCIIEncoding atx = new ASCIIEncoding();
          byte[] buffer = atx.GetBytes( DateTime.Now + ": " + msg + "\n" );

          fs.Write(buffer, 0, buffer.Length);
          fs.Close();
        }
      } // lock
    }

    /// <summary>
    /// Calls a client executeFunction and returns the result as a Hashtable.
    /// </summary>
    /// <param name="parameter">The parameters for the function.</param>
    /// <param name="action">The name of the action to call.</param>
    public Hashtable callClientExecuteFunction(Hashtable parameter, String action)
    {
      // Uses the instance timeout field; only the three-argument overload can switch the timeout
      // off.
      return callClientExecuteFunction(parameter, action, false);
    }

    /// <summary>
    /// Calls a client executeFunction and returns the result as a Hashtable.
    /// </summary>
    /// <param name="parameter">The parameters for the function.</param>
    /// <param name="action">The name of the action to call.</param>
    public Hashtable callClientExecuteFunction(Hashtable parameter, String action, bool noTimeout)
    {
      // Never throws to the caller: every failure ends in the catch below, which returns
      // status=error and errorText, plus connectionError=true when the request itself failed.
      log("callClientExecuteFunction");
      Hashtable returning = new Hashtable();

      try
      {
        ICollection keys = parameter.Keys;
        IEnumerator keyEnumerator = keys.GetEnumerator();

        // Milliseconds since the DateTime epoch; only the difference to the value taken after
        // parsing is used, for the timing log line.
        long start = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

        // Query order follows Hashtable enumeration, not insertion order; the helper has to accept
        // parameters in any order.
        String url = "http://127.0.0.1:" + getPort() + "/" + action;
        log("url: "+url);
        String separator = "?";
        // Each parameter becomes p=key||value. For example mountTo "C:\" is encoded twice: first
        // "C%3a%5c", then the percent signs become "%25", giving p=mountTo||C%253a%255c.
        while (keyEnumerator.MoveNext ())
        {
          String akt_key = (String)keyEnumerator.Current;
          Object akt_val = parameter[akt_key];
          // Any value that is not a string is cast to a string array; another type throws
          // InvalidCastException and turns into a status=error result.
          if(akt_val is String)
          {
            akt_val = this.encode( this.encode((String) akt_val) );
            url = url + separator + "p=" + akt_key + "||" + akt_val;
            separator = "&";
          }
          else
          {
            // Array items are sent as repeated p=key[]||value entries, and the encoded values are
            // written back into the caller's array, so the caller sees the doubly encoded strings
            // afterwards.
            String [] vals = (String []) parameter[akt_key];
            for(int i=0; i < vals.Length; i++)
            {
              vals[i] = encode(encode(vals[i]));
              url = url + separator + "p=" + akt_key + "[]||" + vals[i];
              separator = "&";
            }

          }
        } // while

        HttpWebRequest httpRequest;
        httpRequest = (HttpWebRequest)HttpWebRequest.Create(url);
        // noTimeout wins over the timeout field; -1 on HttpWebRequest means wait without limit.
        if(noTimeout)
        {
          httpRequest.Timeout = -1;
        }
        else if(timeout != -1)
        {
          httpRequest.Timeout = timeout;
        }

        HttpWebResponse httpResponse = null;
        // The error is logged here and again in the outer catch; the connectionError flag added
        // before rethrowing survives into the returned table.
        try
        {
          log("Call \"" + action + "\" with timeout: " + timeout);
          httpResponse = (HttpWebResponse) httpRequest.GetResponse();  
        }
        catch(Exception e)
        {
          logException("error int " + action, e);
          returning.Add("connectionError", "true");
          throw e;
        }

        // The reply is read as UTF-8, and a byte order mark in the stream can override that.
        Stream responseStream = httpResponse.GetResponseStream();
        StreamReader responseStreamReader = new StreamReader(responseStream, System.Text.Encoding.UTF8, true);

        String result;
        try
        {
          result = responseStreamReader.ReadToEnd();
        }
        finally
        {
          httpResponse.Close();
          responseStreamReader.Close();
        }
      
        // An XML reply is returned whole under the key "xml" and gets no status entry, so callers
        // that read status must handle that case.
        if (result.StartsWith("<?xml"))
        {
          returning.Add("xml", result);
        }
        else
        {
          // Parses lines of name=value; a line without exactly one '=' (blank, or a value
          // containing '=') is skipped.
          String [] strs = result.Split( new Char [] {'\n'} );
          if (strs != null)
          {
            for (int i = 0; i < strs.Length; i++)
            {
              String[] vals = strs[i].Split( new char [] {'='} );
              // A carriage return at the end of a line stays part of the value.
              if(vals.Length == 2)
              {
                String name = vals[0];
                String value = vals[1];
                // Names ending in [] collect into a string array. For example ids[]=1 then ids[]=2
                // yields ids = {"1","2"}; each extra line copies the array into one that is one
                // slot longer.
                if(name.EndsWith("[]"))
                {
                  name = name.Substring(0, name.Length - 2);

                  String[] saved = new String[1];

                  // A repeated plain name (without []) makes Hashtable.Add throw, which turns the
                  // whole call into status=error.
                  if (returning.ContainsKey(name))
                  {
                    saved = (String[])returning[name];
                    String[] saved2 = new String[saved.Length + 1];
                    for (int ii = 0; ii < (saved2.Length - 1); ii++)
                    {
                      saved2[ii] = saved[ii];
                    }
                    saved = saved2;
                    returning.Remove(name);
                  }

                  saved[saved.Length - 1] = value;
                  returning.Add(name, saved);
                }
                else
                {
                  returning.Add(name,value);
                }
              }
            }
          }
          // A status line sent by the helper is kept; otherwise success is marked as "ok".
          if (!returning.ContainsKey("status"))
          {
            returning.Add("status", "ok");
          }
        }

        long duration = System.DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;
        log("Time for request: " + (duration-start));

        return returning;
      }
      catch (Exception ex)
      {
        // The table may already hold entries parsed before the failure; they are returned together
        // with status and errorText.
        logException("error int " + action, ex);
        System.Console.WriteLine(ex.StackTrace);
        returning.Add("status", "error");
        returning.Add("errorText", "" + ex.Message);
        return returning;
      }
  } // callClientExecuteFunction


    /// <summary>
    /// Reads InstallPath from the local-machine registry key opened read-only; a missing key or
    /// value leaves installPath null and shows a message box.
    /// </summary>
    private void init()
    {
      try
      {
        RegistryKey RCkey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\velrito\agceptIT", false);
        installPath = (String) RCkey.GetValue("InstallPath");
        RCkey.Close();
      }
      catch (Exception)
      {
        MessageBox.Show("Registry-Key not found: InstallPath");
      }
    }

    /// <summary>
    /// Builds the same doubly encoded URL as callClientExecuteFunction, but sets no timeout, writes
    /// no log lines and reads the body in chunks instead of all at once; an XML reply is parsed
    /// like any other text.
    /// </summary>
    public Hashtable callClientExecuteWithStatusWindow(Hashtable parameter, String action)
    {
      Hashtable returning = new Hashtable();

      try
      {
        ICollection keys = parameter.Keys;
        IEnumerator keyEnumerator = keys.GetEnumerator();

        String url = "http://127.0.0.1:" + getPort() + "/" + action;
        String separator = "?";
        while (keyEnumerator.MoveNext())
        {
          String akt_key = (String)keyEnumerator.Current;
          Object akt_val = parameter[akt_key];
          if(akt_val is String) {
            akt_val = this.encode(this.encode((String) akt_val));
            url = url + separator + "p=" + akt_key + "||" + akt_val;
            separator = "&";
          }
          else
          {
            String[] vals = (String[])parameter[akt_key];
            for (int i = 0; i < vals.Length; i++)
            {
              vals[i] = encode(encode(vals[i]));
              url = url + separator + "p=" + akt_key + "[]||" + vals[i];
              separator = "&";
            }
          }
        } // while

        StringBuilder sb = new StringBuilder();

        // Chunk size for each read; the decoder below carries incomplete UTF-8 sequences across
        // chunks.
        byte[] buf = new byte[1024];

        HttpWebRequest httprequest;
        httprequest = (HttpWebRequest) HttpWebRequest.Create(url);

        HttpWebResponse httpresponse = null;
        try
        {
          httpresponse = (HttpWebResponse)httprequest.GetResponse();
        }
        catch (Exception exc)
        {
          returning.Add("connectionError", "true");
          throw exc;
        }

        Stream resstream = httpresponse.GetResponseStream();
        // The reply is UTF-8, as callClientExecuteFunction reads it; the decoder keeps a character
        // that is split between two chunks.
        Decoder decoder = Encoding.UTF8.GetDecoder();
        // Large enough for the most characters that 1024 bytes can decode to, so GetChars never
        // overflows.
        char[] chars = new char[Encoding.UTF8.GetMaxCharCount(buf.Length)];

        String tempString = null;
        int count = 0;

        try
        {
          do
          {
            // A WebException during a read leaves count at -1, which ends the loop with whatever
            // has arrived so far; other exceptions go to the outer catch.
            count = -1;
            try
            {
              Console.WriteLine("reading...");
              count = resstream.Read(buf, 0, buf.Length);
              Console.WriteLine("read: "+count);
            }
            catch (System.Net.WebException)
            {
              // ignore exception
            }
            // A zero count means the stream has ended.
            if (count > 0)
            {
              tempString = new String(chars, 0, decoder.GetChars(buf, 0, count, chars, 0));
              sb.Append(tempString);
            }

          } while (count > 0);
        }
        finally
        {
          httpresponse.Close();
        }

        // Same line parsing and status default as callClientExecuteFunction, without its XML
        // branch.
        String result = sb.ToString();
        String[] strs = result.Split( new Char [] {'\n'} );
        if (strs != null)
        {
          for (int i = 0; i < strs.Length; i++)
          {
            String[] vals = strs[i].Split( new char [] {'='} );
            if(vals.Length == 2)
            {
              String name = vals[0];
              String value = vals[1];
              if(name.EndsWith("[]"))
              {
                name = name.Substring(0, name.Length - 2);

                String[] saved = new String[1];

                if (returning.ContainsKey(name))
                {
                  saved = (String[]) returning[name];
                  String[] saved2 = new String[saved.Length + 1];
                  for (int ii = 0; ii < (saved2.Length - 1); ii++)
                  {
                    saved2[ii] = saved[ii];
                  }
                  saved = saved2;
                  returning.Remove(name);
                }

                saved[saved.Length - 1] = value;
                returning.Add(name, saved);
              }
              else
              {
                returning.Add(name,value);
              }
            }
          }
        }
        if (!returning.ContainsKey("status"))
        {
          returning.Add("status", "ok");
        }

        return returning;
      }
      catch (Exception ex)
      {
        System.Console.WriteLine(ex.StackTrace);
        returning.Add("status", "error");
        returning.Add("errorText", "" + ex.Message);
        return returning;
      }
    }

    /// <summary>
    /// Starts the windows client with the given parameter. The client is started by
    /// using the clientExecute application. This method needs a initial value to decide
    /// which window to show.
    /// </summary>
    /// <param name="identifier">The identifier for the link (e.g.
    /// archiveViewOutboxObject).</param>
    /// <param name="userName">The windows username
    /// (System.Environment.UserName)</param>
    public Hashtable startWindowsBrowserClientWithIdentifier(String identifier,
                                                      String userName, int width, int height, String title)
    {
      // Passes the page without object ids; startWindowsBrowserClient encodes it before handing it
      // to the helper.
      return startWindowsBrowserClient("executeAction.do?parameterIdentifier=" + identifier,
                                       userName, width, height, title);
    }

    /// <summary>
    /// Starts the windows client with the given parameter. The client is started by
    /// using the clientExecute application.
    /// </summary>
    /// <param name="fullPath">The full path to file/folder the window should show.</param>
    /// <param name="userName">The windows username
    /// (System.Environment.UserName)</param>
    public Hashtable startWindowsBrowserClientWithIdentifier(String identifier, String fullPath,
                                                      String userName, int width, int height, String title)
    {
      // No folder path, so the folder id comes from the first object lookup that succeeds.
      return startWindowsBrowserClientWithIdentifier(identifier, fullPath, null, userName, width, height, title);
    }

    /// <summary>
    /// Starts the windows client with the given parameter. The client is started by
    /// using the clientExecute application.
    /// </summary>
    /// <param name="fullPath">The full path to file/folder the window should show. The path
    /// must not be separated by '/'</param>
    /// <param name="folderPath">The folder path is used if the fullPath is not set.</param>
    /// <param name="userName">The windows username
    /// (System.Environment.UserName)</param>
    public Hashtable startWindowsBrowserClientWithIdentifier(String identifier, String fullPath, String folderPath,
                                                      String userName, int width, int height, String title)
    {
      // Collects the resolved object ids as one comma-separated list, for example "11,12".
      String objectIDs = null;

      String[] objects = null;
      // fullPath may hold several paths separated by '|'; the first one chooses the drive.
      if(fullPath != null)
      {
        objects = fullPath.Split('|');
      }

      DirectoryInfo dir = null;
      if(fullPath != null)
      {
        dir = new DirectoryInfo(objects[0]);
      }
      else
      {
        dir = new DirectoryInfo(folderPath);
      }
      // Root of the first path or of folderPath, for example "C:\" for "C:\docs\a.doc"; every
      // lookup below sends it as mountTo.
      String mountTo = dir.Root.Name;

      Hashtable parameter = new Hashtable();
      parameter.Add("mountTo", mountTo);
      parameter.Add("userName", userName);

      String firstFolderId = null;
      Hashtable result = null;
      log("=> folderPath: " + folderPath);
      // An explicit folder path takes priority for the folder id; its lookup returns the id under
      // objectId.
      if(folderPath != null)
      {
        parameter.Remove("fullPath");
        parameter.Add("fullPath", folderPath);

        result = this.callClientExecuteFunction(parameter, "object:getIdsFromFullPath");

        // A lookup that fails is not an error here; it only leaves the id unset.
        if (result["status"].Equals("ok"))
        {
          firstFolderId = (String) result["objectId"];
        }
        log("=> folderId(1): " + firstFolderId);
      }
      if (objects != null)
      {
        // Each path is resolved separately with the same mountTo and userName; failed lookups are
        // dropped from the list.
        foreach (String objectPath in objects)
        {
          parameter.Remove("fullPath");
          parameter.Add("fullPath", objectPath);

          result = this.callClientExecuteFunction(parameter,
                                                  "object:getIdsFromFullPath");

          if (result["status"].Equals("ok"))
          {
            String akt_obId = (String) result["objectId"];
            log("=> objectId: " + akt_obId);
            // Only the first successful object supplies the folder id, and only when folderPath
            // gave none.
            if (firstFolderId == null)
            {
              firstFolderId = (String) result["folderId"];
              log("=> folderId(2): " + firstFolderId);
            }
            if (objectIDs == null)
            {
              objectIDs = akt_obId;
            }
            else
            {
              objectIDs = objectIDs + "," + akt_obId;
            }
          }
        }
      }

      // The page for ids 11,12 and folder 7 is
      // executeAction.do?parameterIdentifier=ID&p=objectIds||11,12&p=objectId||11,12&p=folderId||7;
      // a null folder id is appended as empty text.
      if ((objectIDs != null) || (firstFolderId != null))
      {
        log("startWindowsBrowserClientWithIdentifier: "+"executeAction.do?parameterIdentifier=" +
                                                  identifier +
                                                  ((objectIDs != null)
                                                    ? "&" + "p=objectIds" + "||" + objectIDs : "") +
                                                  ((objectIDs != null)
                                                    ? "&" + "p=objectId" + "||" + objectIDs : "") +
                                                  "&p=folderId" + "||" + firstFolderId);
        return startWindowsBrowserClient("executeAction.do?parameterIdentifier=" +
                                                  identifier +
                                                  ((objectIDs != null)
                                                    ? "&" + "p=objectIds" + "||" + objectIDs : "") +
                                                  ((objectIDs != null)
                                                    ? "&" + "p=objectId" + "||" + objectIDs : "") +
                                                  "&p=folderId" + "||" + firstFolderId,
                                         userName, width, height, title);
      }
      else
      {
        // With nothing resolved, the caller gets the last lookup's result instead of a start
        // attempt.
        return result;
      }
    }

    /// <summary>
    /// Used by every file helper here; creates the folder under the roaming application-data
    /// directory if it is missing.
    /// </summary>
    public static String getAppPath()
    {
      //switch to appdata
      String appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "velrito core");
      if(!Directory.Exists(appData))
        Directory.CreateDirectory(appData);
      return appData;
    } // getAppPath


    /// <summary>
    /// Starts the browser client with the given parameters. The client is started by
    /// using the clientExecute application.
    /// </summary>
    /// <param name="page">The page of the dms repository to open.</param>
    /// <param name="userName">The windows username
    /// (System.Environment.UserName)</param>
    public Hashtable startWindowsBrowserClient(String page, String userName, int width, int height, String title)
    {
      Hashtable result = new Hashtable();
      // The lookup is repeated until a reply actually carries ssoPortalUrl, because a missing
      // value leaves the field null.
      if (ssoPortalUrl == null)
      {
        Hashtable parameter = new Hashtable();
        parameter.Add("userName", userName);

        result = this.callClientExecuteFunction(parameter, "getSSOPortalUrl");

        ssoPortalUrl = (String) result["ssoPortalUrl"];
      }
      else
      {
        result.Add("status", "ok");
      }

      // With a cached URL, a synthetic status=ok lets the start request go ahead.
      if ((result == null) || (result["status"].Equals("ok")))
      {
        // Encoded once here and twice more inside callClientExecuteFunction, so the page reaches
        // the helper with three layers of URL encoding.
        page = this.encode(page);
        Hashtable parameter = new Hashtable();
        parameter.Add("callUrl", page);
        parameter.Add("width", "" + width);
        parameter.Add("height", "" + height);
        parameter.Add("title", title);
        parameter.Add("userName", userName);
        this.callClientExecuteFunction(parameter, "system:startBrowserClient");
      }
      // The result is that of the SSO lookup (or the synthetic ok), not of startBrowserClient,
      // whose reply is discarded.
      return result;
    }

    /// <summary>
    /// Returns the installation path of the clientExecute application.
    /// </summary>
    public String getInstallPath()
    {
      return installPath;
    }

    /// <summary>
    /// URL-encodes with the ISO-8859-15 code page; every request parameter passes through it twice.
    /// </summary>
    public String encode(String s)
    {
      return HttpUtility.UrlEncode(s, ENCODING);
    }

    public String encodeAsUTF8(String s)
    {
      return HttpUtility.UrlEncode(s, System.Text.Encoding.UTF8);
    }





    /// <summary>
    /// Unlike log, always writes, with no marker file needed, and appends each record under the
    /// shared lock.
    /// </summary>
    public static void logException(String msg, Exception e)
    {
      try
      {
        lock (lockObj)
        {
          String appPath = getAppPath();

          // OpenWrite followed by a seek to the end appends rather than overwriting older records.
          FileStream fs = File.OpenWrite(appPath + @"\ClientExecuteException.log");
          fs.Seek(fs.Length, SeekOrigin.Begin);

          ASCIIEncoding atx = new ASCIIEncoding();

          String text = DateTime.Now + ": " + msg + " " + e.Message + "\n" + e.StackTrace +
                                    "\n\nsource: " + e.Source + "\ntargetSite: " + e.TargetSite + "\n";
          // Only one level of inner exception is written.
          if (e.InnerException != null)
          {
            text = text + "\nInnerException: \n" + e.InnerException.Message + "\n" +
                                                   e.InnerException.StackTrace +
                                    "\n\nsource: " + e.InnerException.Source +
                                    "\ntargetSite: " + e.InnerException.TargetSite + "\n";
          }
          byte[] buffer = atx.GetBytes(text + "\n\n");

          fs.Write(buffer, 0, buffer.Length);
          fs.Close();
        }
      }
      catch (Exception ex)
      {
        // Any failure while writing the log, such as a locked file, is shown to the user instead
        // of being rethrown.
        MessageBox.Show("Exception (35): " + ex.Message);
      }
    }

    /// <summary>
    /// A .winclient.user file in the app folder overrides the Windows user name.
    /// </summary>
    public static String getUserName()
    {
      String appPath = getAppPath();
      String userIndicationFile = appPath + @"\.winclient.user";
      String user = null;
      try
      {
        FileInfo userIndication = new FileInfo(userIndicationFile);
        // The file is read with ISO-8859-15, trimmed, and all line breaks are removed, so a name
        // spread over lines is joined.
        if (userIndication.Exists)
        {
          StreamReader sr = new StreamReader(userIndicationFile, ENCODING);
          user = sr.ReadToEnd();
          user = user.Trim();
          user = user.Replace("\r","");
          user = user.Replace("\n","");
          sr.Close();
        }
      }
      catch (Exception)
      {
      }

      // Any text read from the file, even empty after trimming, is returned; only a missing or
      // unreadable file falls back to the Windows user name.
      if (user != null)
      {
        return user;
      }
      else
      {
        return System.Windows.Forms.SystemInformation.UserName;
      }
    }

  } // end: class ClientExecuteUtilsClass
} // end: namespace velrito.winclient.ClientExecuteUtils
