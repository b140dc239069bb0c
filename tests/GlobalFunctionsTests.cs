using Obvaro.Desktop.Companion.IPC;
using Xunit;

namespace Obvaro.Desktop.Companion.Tests;

public class GlobalFunctionsTests
{
    [Fact]
    public void IpcAssemblyCarriesTheScriptWithItsFiveHelpers()
    {
        using var stream = typeof(ScriptUtils).Assembly.GetManifestResourceStream("Obvaro.Desktop.Companion.IPC.Scripts.GlobalFunctions.js");
        Assert.NotNull(stream);
        var script = new StreamReader(stream).ReadToEnd();
        foreach (var helper in new[] { "__do__navigate", "__do__runScan", "__do__scanStatus", "__do__refreshSettings", "__do__download" })
        {
            Assert.Contains($"window.{helper} = function", script);
        }
    }
}
