/*
 * Exercises AssemblyUpdater and Utility by building files under a fresh temp root, running
 * UpdateVersion or the program's entry point over it, and reading the files back to see which were
 * rewritten and how. Write places the input files, Capture swaps Console.Out to record printed
 * text, and RunMain drives the command line through reflection. xUnit creates a new instance per
 * test and disposes it afterwards, so every test gets its own root and Dispose removes it.
 */
using System;
using System.IO;
using Xunit;

namespace VersionUpdater.Tests
{
    /// <summary>
    /// Each test writes a small tree into its own temp folder and runs the program's code on it.
    /// The tests capture the console, so they run one at a time.
    /// </summary>
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Created when the instance is constructed; the "N" format gives 32 hex digits without
        /// hyphens, so each test's folder name is distinct.
        /// </summary>
        readonly string root = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "vu-" + Guid.NewGuid().ToString("N"))).FullName;

        public void Dispose()
        {
            // Recursive delete clears every file the test wrote; it throws if a file under the
            // root is still open.
            Directory.Delete(root, true);
        }

        /// <summary>
        /// Creates any missing parent folders first, so nested paths such as "App/Properties/..."
        /// work, and returns the full path so assertions read the same file.
        /// </summary>
        string Write(string relativePath, string content)
        {
            var path = Path.Combine(root, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Returns only the text written while the action runs; if the action throws, the exception
        /// propagates and nothing is returned.
        /// </summary>
        static string Capture(Action action)
        {
            var old = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                // Restoring in finally keeps later code from writing into this discarded
                // StringWriter even when the action fails.
                Console.SetOut(old);
            }
            return writer.ToString();
        }

        static string RunMain(params string[] args)
        {
            // The entry point of the assembly holding AssemblyUpdater is invoked with a null
            // target because it is static; wrapping args in object[] passes the whole string array
            // as its single parameter.
            var entry = typeof(AssemblyUpdater).Assembly.EntryPoint;
            return Capture(() => entry.Invoke(null, new object[] { args }));
        }

        [Fact]
        public void CommandLineStampsTreeOnlyWithExistingFolderAndValidVersion()
        {
            var info = Write("App/Properties/AssemblyInfo.cs", "[assembly: AssemblyVersion(\"1.0.0.0\")]\n");

            // A missing folder or a non-numeric version prints nothing, and the check on the next
            // lines shows the file is left at 1.0.0.0.
            Assert.Equal("", RunMain("-f", Path.Combine(root, "missing"), "-v", "2.3.4.5"));
            Assert.Equal("", RunMain("-f", root, "-v", "two"));
            Assert.Contains("\"1.0.0.0\"", File.ReadAllText(info));

            // Option order does not matter, since -v before -f also works; Trim drops the line
            // break that follows the message.
            Assert.Equal("Assembly versions updated.", RunMain("-v", "2.3.4.5", "-f", root).Trim());
            Assert.Contains("\"2.3.4.5\"", File.ReadAllText(info));
            Assert.Equal("Assembly versions updated.", RunMain("-f", root, "-v", "3.0.0.1").Trim());
            Assert.Contains("\"3.0.0.1\"", File.ReadAllText(info));
        }

        [Fact]
        public void AssemblyInfoUnderPropertiesGetsVersionAndFixedTexts()
        {
            // Joined with Environment.NewLine so the exact comparison below also checks that line
            // endings survive the rewrite.
            var text = string.Join(Environment.NewLine,
                "[assembly: AssemblyDescription(\"\")]",
                "[assembly: AssemblyCompany(\"\")]",
                "[assembly: AssemblyProduct(\"\")]",
                "[assembly: AssemblyCopyright(\"\")]",
                "[assembly: AssemblyTrademark(\"\")]",
                "[assembly: AssemblyVersion(\"1.0.0.0\")]",
                "[assembly: AssemblyFileVersion(\"1.0.0.0\")]") + Environment.NewLine;
            var info = Write("App/Properties/AssemblyInfo.cs", text);
            // Same text outside any Properties folder; the final assertion shows it is left byte
            // for byte unchanged.
            var outside = Write("Other/AssemblyInfo.cs", text);

            AssemblyUpdater.UpdateVersion(root, "2.3.4.5");

            Assert.Equal(string.Join(Environment.NewLine,
                "[assembly: AssemblyDescription(\"Powered by ALSAREN\")]",
                "[assembly: AssemblyCompany(\"ALSAREN Technology (Suzhou) Co. Ltd.\")]",
                "[assembly: AssemblyProduct(\"ALSAREN vCloud System\")]",
                "[assembly: AssemblyCopyright(\"Copyright © ALSAREN 2018\")]",
                "[assembly: AssemblyTrademark(\"ALSAREN\")]",
                "[assembly: AssemblyVersion(\"2.3.4.5\")]",
                "[assembly: AssemblyFileVersion(\"2.3.4.5\")]") + Environment.NewLine, File.ReadAllText(info));
            Assert.Equal(text, File.ReadAllText(outside));
        }

        [Fact]
        public void AndroidManifestGetsRevisionAsCodeAndVersionAsName()
        {
            // The manifest under Lib lacks versionCode, which shows a missing code attribute does
            // not stop versionName from being set.
            var manifest = Write("App/Properties/AndroidManifest.xml",
                "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" android:versionCode=\"1\" android:versionName=\"1.0\" />");
            var noCode = Write("Lib/Properties/AndroidManifest.xml",
                "<manifest xmlns:android=\"http://schemas.android.com/apk/res/android\" android:versionName=\"1.0\" />");

            AssemblyUpdater.UpdateVersion(root, "2.3.4.5");

            var text = File.ReadAllText(manifest);
            Assert.Contains("android:versionCode=\"5\"", text);
            Assert.Contains("android:versionName=\"2.3.4.5\"", text);
            Assert.Contains("android:versionName=\"2.3.4.5\"", File.ReadAllText(noCode));

            // A three-part version has no fourth part, so versionCode keeps its earlier 5 while
            // versionName becomes 2.3.6.
            AssemblyUpdater.UpdateVersion(root, "2.3.6");

            text = File.ReadAllText(manifest);
            Assert.Contains("android:versionCode=\"5\"", text);
            Assert.Contains("android:versionName=\"2.3.6\"", text);
        }

        [Fact]
        public void InfoPlistGetsThreePartVersionAndABrokenPlistIsReported()
        {
            // The unclosed dict makes loading fail; the run prints the error with the file path
            // and still updates the plist under B.
            var broken = Write("A/Info.plist", "<plist><dict>");
            var plist = Write("B/Info.plist",
                "<plist version=\"1.0\"><dict><key>CFBundleName</key><string>App</string>" +
                "<key>CFBundleVersion</key><string>1.0</string>" +
                "<key>CFBundleShortVersionString</key><string>1.0</string></dict></plist>");

            var output = Capture(() => AssemblyUpdater.UpdateVersion(root, "2.3.4.5"));

            Assert.Contains($"load XML[{broken}] err:", output);
            // Line endings are normalised so the indented expectations hold whichever newline the
            // writer uses.
            var text = File.ReadAllText(plist).Replace("\r\n", "\n");
            Assert.Contains("<string>App</string>", text);
            Assert.Contains("<key>CFBundleVersion</key>\n    <string>2.3.4</string>", text);
            Assert.Contains("<key>CFBundleShortVersionString</key>\n    <string>2.3.4</string>", text);
        }

        [Fact]
        public void CoreAndManagementProjectsOverwriteExistingVersionsOnly()
        {
            // The Core project already has both elements and gets them overwritten; the Management
            // project has neither, and the last assertion shows none is added.
            var core = Write("Lib/Lib.Core.csproj",
                "<Project><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup>" +
                "<PropertyGroup><AssemblyVersion>1.0</AssemblyVersion><Version>1.0</Version></PropertyGroup></Project>");
            var management = Write("Lib/Lib.Management.csproj",
                "<Project><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>");

            AssemblyUpdater.UpdateVersion(root, "2.3.4.5");

            var text = File.ReadAllText(core);
            Assert.Contains("<AssemblyVersion>2.3.4.5</AssemblyVersion>", text);
            Assert.Contains("<Version>2.3.4.5</Version>", text);
            Assert.DoesNotContain("Version>", File.ReadAllText(management));
        }

        [Fact]
        public void NetStandardProjectGetsVersionAndOtherFrameworksAreLeft()
        {
            // The second, empty PropertyGroup stays empty; Version is inserted after
            // TargetFramework in the first group, indented two spaces.
            var library = Write("Lib/Lib.csproj",
                "<Project><PropertyGroup><TargetFramework>netstandard2.0</TargetFramework></PropertyGroup>" +
                "<PropertyGroup /></Project>");
            var app = Write("App/App.csproj",
                "<Project><PropertyGroup><TargetFramework>net8.0</TargetFramework></PropertyGroup></Project>");

            AssemblyUpdater.UpdateVersion(root, "2.3.4.5");

            Assert.Contains("<TargetFramework>netstandard2.0</TargetFramework>\n    <Version>2.3.4.5</Version>\n  </PropertyGroup>",
                File.ReadAllText(library).Replace("\r\n", "\n"));
            Assert.DoesNotContain("Version>", File.ReadAllText(app));
        }

        [Fact]
        public void GetStrReplacesFirstQuotedValue()
        {
            // Only the text between the first pair of quotes is replaced; with no quote, or only
            // one, the input comes back unchanged.
            Assert.Equal("a(\"new\", \"b\")", Utility.GetStr("a(\"old\", \"b\")", "new"));
            Assert.Equal("no quotes", Utility.GetStr("no quotes", "new"));
            Assert.Equal("a(\"old)", Utility.GetStr("a(\"old)", "new"));
        }
    }
}
