using System.Runtime.CompilerServices;
using Obvaro.Desktop.Companion.Utils;
using Xunit;

// Logger.Log is one shared instance; the Logger tests lower its Level, so no test may run beside
// another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Obvaro.Desktop.Companion.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void RaiseLogLevel()
    {
        // No WPF assembly loads on Linux, and Logger.log's web path names Application: a level
        // above Error makes every log call return before the JIT compiles that path.
        Logger.Log.Level = LogLevel.Error + 1;
    }
}
