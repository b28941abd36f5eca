/*
 * Builds a StartBrowserClientForm from command-line arguments and checks it looks up the portal,
 * then starts the client with a URL made from them.
 */
using velrito.winclient.StartBrowserClient;
using Xunit;

namespace Security.Tests
{
  public class StartBrowserClientTests
  {
    [Fact]
    public void ArgumentsBecomeThePortalPageOfTheAction()
    {
      using (FakeClientExecute service = new FakeClientExecute((a, p) => a == "getSSOPortalUrl" ? "ssoPortalUrl=http://127.0.0.1/portal/" : "started=true"))
      {
        // The first argument is the identifier and the rest are name=value pairs. The expected URL
        // shows mailto: dropped and values escaped, spaces as '+'.
        new StartBrowserClientForm(new[] { "parameter.Info", "objectId=17", "mail=mailto:a&b@x", "q=x=y", "my note=50% off #1 a+b" }).Dispose();

        Assert.Equal(new[] { "getSSOPortalUrl", "system:startBrowserClient" }, service.actions);
        Assert.Equal("executeAction.do?parameterIdentifier=parameter.Info&p=objectId||17&p=mail||a%26b%40x&p=q||x%3dy&p=my+note||50%25+off+%231+a%2bb",
                     FakeClientExecute.Decode((string) service.calls[1]["callUrl"]));
        Assert.Equal("550", service.calls[1]["width"]);
        Assert.Equal("450", service.calls[1]["height"]);
      }
    }
  }
}
