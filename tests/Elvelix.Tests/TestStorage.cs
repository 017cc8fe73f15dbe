using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Elvelix.Tests
{
    internal static class TestStorage
    {
        /// <summary>Gives this test run an isolated storage of its own (the phone's storage lives under XDG_DATA_HOME).</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "elvelix-tests-" + Environment.ProcessId));
        }
    }
}
