/*
 * Exercises the two .xmind-to-Unity converters, TopicExt.ToUnity and XMindTypeExt.ToUnity. Each
 * test runs them on a bundled sample or on a small map built in a fresh temp directory. It then
 * reads back the relationship.json and per-file config XML they write under a unity folder. T
 * nests topic JSON, Xmind zips it as the content.json entry, and Unity returns a written file's
 * unity element as one-line XML for string comparison. Tests share no state except Console.Out,
 * which one test swaps and restores.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;
using Xunit;

namespace Xmind2UnityConfigCore
{
    public class ToUnityTests
    {
        /// <summary>
        /// Resolved from AppContext.BaseDirectory so the sample is found next to the test assembly
        /// whatever the working directory is.
        /// </summary>
        private static readonly string Sample = Path.Combine(AppContext.BaseDirectory, "sample.xmind");
        /// <summary>
        /// Title given to the root topic of every map the tests build.
        /// </summary>
        private const string Root = "container name=\"root\"";
        /// <summary>
        /// A file name on the first line and the (config文件) marker on the second; the tests expect
        /// this topic to produce unity/a.config.
        /// </summary>
        private const string Config = "a.config\n(config文件)";

        /// <summary>
        /// Each call makes a new empty directory named by a GUID, so no test sees another's output;
        /// nothing is deleted afterwards.
        /// </summary>
        private static string NewDir()
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            return dir;
        }

        // One topic of content.json; children go to children.attached as XMind writes them.
        private static string T(string title, params string[] children)
        {
            // Leaf topics omit the children key; T("a", T("b")) yields
            // {"title":"a","children":{"attached":[{"title":"b"}]}}.
            var attached = children.Length == 0 ? "" : ",\"children\":{\"attached\":[" + string.Join(",", children) + "]}";
            // The title goes through JsonConvert so quotes and the newline in titles such as
            // Config are escaped.
            return "{\"title\":" + JsonConvert.SerializeObject(title) + attached + "}";
        }

        private static string Xmind(string dir, string rootTopic)
        {
            // A GUID file name lets several maps share one directory.
            var path = Path.Combine(dir, Guid.NewGuid() + ".xmind");
            // The nested usings dispose the writer before the archive, so content.json is flushed
            // and the zip finished before the path is returned.
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(zip.CreateEntry("content.json").Open()))
                writer.Write("[{\"rootTopic\":" + rootTopic + "}]");
            return path;
        }

        // The <unity> element of a written config, after its configSections header is checked.
        private static string Unity(string configPath)
        {
            var configuration = XDocument.Load(configPath).Root;
            // Element returns the first match, so this checks the first section under
            // configSections is named unity.
            Assert.Equal("unity", configuration.Element("configSections").Element("section").Attribute("name").Value);
            // DisableFormatting gives XML without whitespace between elements, matching the
            // expected strings.
            return configuration.Element("unity").ToString(SaveOptions.DisableFormatting);
        }

        private static void AssertSampleOutput(string outDir)
        {
            var unity = Path.Combine(outDir, "unity");
            var relationShip = JsonConvert.DeserializeObject<RelationShip>(File.ReadAllText(Path.Combine(unity, "relationship.json")));
            Assert.Equal("root", relationShip.Name);
            Assert.Equal(new[] { "app.config" }, relationShip.Path);
            var child = Assert.Single(relationShip.Children);
            Assert.Equal("child", child.Name);
            Assert.Equal(new[] { "child.config" }, child.Path);
            // Comparing whole strings makes element and attribute order significant: assembly,
            // namespace and alias must precede container.
            Assert.Equal("<unity><assembly name=\"MyApp.Core\" /><namespace name=\"MyApp.Core.Services\" />"
                + "<alias alias=\"ILogger\" type=\"MyApp.Core.Services.ILogger, MyApp.Core\" /><container>"
                + "<register type=\"ILogger\" mapTo=\"ConsoleLogger\"><lifetime type=\"singleton\" /></register></container></unity>",
                Unity(Path.Combine(unity, "app.config")));
            Assert.Equal("<unity><container><register type=\"IClock\" mapTo=\"SystemClock\" /></container></unity>",
                Unity(Path.Combine(unity, "child.config")));
        }

        [Fact]
        public void Untyped_Sample_WritesRelationshipAndConfigs()
        {
            var outDir = NewDir();
            Assert.Equal(0, TopicExt.ToUnity(Sample, outDir));
            AssertSampleOutput(outDir);
        }

        [Fact]
        public void Typed_Sample_WritesRelationshipAndConfigs_AndDebugEchoesTree()
        {
            var outDir = NewDir();
            var console = new StringWriter();
            var stdout = Console.Out;
            // Console.Out is process-wide; the finally restores it even if ToUnity throws, so
            // later output doesn't go to this StringWriter.
            Console.SetOut(console);
            try
            {
                // With true as the third argument the test expects the parsed tree echoed to the
                // console as JSON containing rootTopic.
                Assert.Equal(0, XMindTypeExt.ToUnity(Sample, outDir, true));
            }
            finally
            {
                Console.SetOut(stdout);
            }
            Assert.Contains("\"rootTopic\"", console.ToString());
            AssertSampleOutput(outDir);
        }

        [Fact]
        public void MissingInput_ReturnsMinusOne()
        {
            var missing = Path.Combine(NewDir(), "missing.xmind");
            // A missing input must give -1 from both converters rather than an exception.
            Assert.Equal(-1, TopicExt.ToUnity(missing, NewDir()));
            Assert.Equal(-1, XMindTypeExt.ToUnity(missing, NewDir(), false));
        }

        [Fact]
        public void EmptyOutDir_WritesUnityBesideXmind()
        {
            var map = T(Root, T(Config, T("register type=\"A\"")));
            var dir1 = NewDir();
            // With an empty output directory the unity folder is expected beside the .xmind file.
            Assert.Equal(0, TopicExt.ToUnity(Xmind(dir1, map), ""));
            Assert.True(File.Exists(Path.Combine(dir1, "unity", "a.config")));
            var dir2 = NewDir();
            Assert.Equal(0, XMindTypeExt.ToUnity(Xmind(dir2, map), "", false));
            Assert.True(File.Exists(Path.Combine(dir2, "unity", "a.config")));
        }

        [Fact]
        public void ConfigNameLeavingOutDir_Throws()
        {
            var dir = NewDir();
            var outDir = Path.Combine(dir, "out");
            // "../escape.config" would resolve outside outDir; Assert.Throws needs exactly
            // Exception, not a subclass, and nothing may be written outside.
            var xmind = Xmind(dir, T(Root, T("../escape.config\n(config文件)", T("register type=\"A\""))));
            Assert.Throws<Exception>(() => TopicExt.ToUnity(xmind, outDir));
            Assert.Throws<Exception>(() => XMindTypeExt.ToUnity(xmind, outDir, false));
            Assert.False(File.Exists(Path.Combine(outDir, "escape.config")));
        }

        [Fact]
        public void Untyped_FullWidthTitle_ReadAsAsciiWithoutNote()
        {
            var outDir = NewDir();
            // Full-width quotes and parentheses; the expected output reads them as ASCII quotes
            // and drops the parenthesised note.
            var xmind = Xmind(outDir, T(Root, T(Config, T("register type=“A” mapTo=“B”（note）"))));
            Assert.Equal(0, TopicExt.ToUnity(xmind, outDir));
            Assert.Equal("<unity><container><register type=\"A\" mapTo=\"B\" /></container></unity>",
                Unity(Path.Combine(outDir, "unity", "a.config")));
        }

        [Fact]
        public void Typed_AliasWithTwoTypes_ThrowsNamingFile()
        {
            var outDir = NewDir();
            // The alias ILogger gets two type children, X and Y; the error message must name the
            // config file.
            var xmind = Xmind(outDir, T(Root, T(Config, T("alias", T("ILogger", T("X"), T("Y"))))));
            var e = Assert.Throws<Exception>(() => XMindTypeExt.ToUnity(xmind, outDir, false));
            Assert.Contains("a.config", e.Message);
        }

        [Fact]
        public void Typed_LabelledTagAndEmptyContainer_Converted()
        {
            var outDir = NewDir();
            // Label text around the inline tag is ignored, and the root's second child, a register
            // of IUnityContainer named child, is expected as a child container in
            // relationship.json.
            var xmind = Xmind(outDir, T(Root, T(Config, T("注册 <register type=\"A\"/> 日志")),
                T("register type=\"IUnityContainer\" name=\"child\"")));
            Assert.Equal(0, XMindTypeExt.ToUnity(xmind, outDir, false));
            Assert.Equal("<unity><container><register type=\"A\" /></container></unity>",
                Unity(Path.Combine(outDir, "unity", "a.config")));
            var relationShip = JsonConvert.DeserializeObject<RelationShip>(File.ReadAllText(Path.Combine(outDir, "unity", "relationship.json")));
            Assert.Equal("child", Assert.Single(relationShip.Children).Name);
        }

        [Fact]
        public void Typed_AssemblyWithoutNamespaces_WritesAssembly()
        {
            var outDir = NewDir();
            // An assembly topic with no namespace children must still produce an assembly element.
            var xmind = Xmind(outDir, T(Root, T(Config, T("assembly", T("MyApp.Core")), T("register type=\"A\""))));
            Assert.Equal(0, XMindTypeExt.ToUnity(xmind, outDir, false));
            Assert.Equal("<unity><assembly name=\"MyApp.Core\" /><container><register type=\"A\" /></container></unity>",
                Unity(Path.Combine(outDir, "unity", "a.config")));
        }
    }
}
