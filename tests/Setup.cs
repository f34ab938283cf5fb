using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DraleRel.Tests
{
    static class Setup
    {
        // Every run starts on a fresh local folder, with a known position, before anything reads them
        [ModuleInitializer]
        internal static void FreshLocalFolder()
        {
            Environment.SetEnvironmentVariable("STANDIN_LOCAL_FOLDER", Path.Combine(Path.GetTempPath(), "draleRel-tests-" + Guid.NewGuid().ToString("N")));
            Environment.SetEnvironmentVariable("STANDIN_POSITION", "52.52,13.405");
        }
    }
}
