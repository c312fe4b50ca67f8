using Jalnonia.Grader.Stubs;

namespace Jalnonia.Grader.Tests;

public class BridgeTests
{
    [Fact]
    public void GetStateAsksTheBridgeOfTheDesktopProcess()
    {
        var pid = Environment.ProcessId;
        using (new DesktopBridgeStandIn(pid, "C:\\Reports\\Sales.pbip", true))
        {
            Assert.Equal(new DesktopBridge.State("C:\\Reports\\Sales.pbip", true), DesktopBridge.GetState(pid));
            Assert.Null(DesktopBridge.Call(pid, "report.pages.list/v1", new()));
        }
        // An empty path comes back as null.
        using (new DesktopBridgeStandIn(pid, "", false))
            Assert.Equal(new DesktopBridge.State(null, false), DesktopBridge.GetState(pid));

        Assert.Null(DesktopBridge.GetState(pid, timeoutMs: 200));
    }
}
