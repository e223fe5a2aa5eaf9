using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

// The tests share registry keys and SharePoint's static context.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TELLADEX.Tests
{
    // Keeps HKLM in a folder of the test run: Mono reads MONO_REGISTRY_PATH when the registry is first touched.
    public static class TestRegistry
    {
        static TestRegistry()
        {
            // The static constructor runs before Clear or OpenAppKey, so the path is set before
            // the registry is first touched.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        public static void Clear(string appName)
        {
            // False means a missing key is not an error.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Fabrikam Tools\" + appName, false);
        }

        public static RegistryKey OpenAppKey(string appName)
        {
            // Opened read-only; null when the key does not exist.
            return Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Fabrikam Tools\" + appName);
        }
    }
}
