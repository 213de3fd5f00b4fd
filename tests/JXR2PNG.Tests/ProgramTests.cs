/*
 * Runs the JXR2PNG program's Main in process and checks its exit codes: 1 with no arguments, 2
 * when the input file is missing, and 3 when converting a file that is not an image fails.
 */
using System.IO;
using System.Reflection;
using Xunit;

namespace JXR2PNG.Tests
{
    public class ProgramTests
    {
        private static int Run(params string[] args)
        {
            MethodInfo main = Assembly.Load("JXR2PNG").GetType("JXR2PNG.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            // The argument array is wrapped in an object array so that Invoke passes it as Main's
            // single string[] parameter instead of spreading it out.
            return (int)main.Invoke(null, new object[] { args });
        }

        [Fact]
        public void ExitCodesTellSyntaxMissingFileAndFailedConversion()
        {
            string sFile = Path.GetTempFileName();
            File.WriteAllBytes(sFile, new byte[] { 1, 2, 3 });
            try
            {
                Assert.Equal(1, Run());
                Assert.Equal(2, Run(sFile + ".missing"));
                // Not a JPEG-XR image (and no WPF under Mono): the program's own failure path.
                Assert.Equal(3, Run(sFile, sFile + ".png"));
            }
            finally
            {
                File.Delete(sFile);
            }
        }
    }
}
