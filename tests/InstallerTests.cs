/*
 * Checks that InstallEngine.ExtractPayload writes an executable beginning with the MZ header and a
 * CydeNex.dll. The DLL's assembly version must equal InstallEngine.Version with ".0" appended.
 * Extraction goes into a unique temporary folder that is deleted afterwards.
 */
using System;
using System.IO;
using System.Reflection;
using WelneNex;
using Xunit;

public class InstallerTests
{
    [Fact]
    public void ExtractPayload_leaves_the_built_app_in_the_install_folder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "cydenex-install-" + Guid.NewGuid().ToString("N"));
        try
        {
            InstallEngine.ExtractPayload(dir);

            var exe = File.ReadAllBytes(Path.Combine(dir, InstallEngine.ExeName));
            Assert.Equal((byte)'M', exe[0]);
            Assert.Equal((byte)'Z', exe[1]);
            var dll = AssemblyName.GetAssemblyName(Path.Combine(dir, "CydeNex.dll"));
            Assert.Equal("CydeNex", dll.Name);
            Assert.Equal(new Version(InstallEngine.Version + ".0"), dll.Version);
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }
}
