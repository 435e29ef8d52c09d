/*
 * Converts an .xmind file into Unity XML config files plus a relationship.json index, using typed
 * classes that mirror content.json. The public ToUnity unzips the map to a temp folder and
 * deserializes it into XMindRootTopic objects. It then normalizes every title with MakeTopicLegal
 * and calls the private ToUnity, which writes into a "unity" subfolder. ToRelationShip walks the
 * normalized tree: children that register an IUnityContainer become nested RelationShip nodes, and
 * every other child becomes a config file written by ToConfig. ToXElement turns a title into an
 * element, parsing XML found in the title or otherwise wrapping the title as a tag.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Xmind2UnityConfigCore
{
    /// <summary>
    /// Shape of one entry of the content.json array; only rootTopic is bound, and Json.NET skips
    /// other properties by default.
    /// </summary>
    public class XMindRootTopic
    {
        public XMindTopic rootTopic;

        public override string ToString()
        {
            return rootTopic.ToString();
        }
    }

    /// <summary>
    /// children stays null when the JSON has no children object, as for leaf topics, so every
    /// reader checks it before attached.
    /// </summary>
    public class XMindTopic
    {
        public string title;
        public XMindChildren children;

        public override string ToString()
        {
            return title;
        }
    }

    /// <summary>
    /// Only attached is bound; other properties of the children object are not read.
    /// </summary>
    public class XMindChildren
    {
        public List<XMindTopic> attached;
    }

    public static class XMindTypeExt
    {
        /// <summary>
        /// Returns -1 when the file is missing and 0 on success; isDebug only prints the parsed map
        /// as indented JSON before conversion.
        /// </summary>
        public static int ToUnity(string xmindPath, string outDirPath, bool isDebug)
        {
            if (!File.Exists(xmindPath))
            {
                Console.WriteLine($"{xmindPath} is not exist!!");
                return -1;
            }

            //if not set outDir, set the xmindfileDir as outdir
            if (string.IsNullOrEmpty(outDirPath))
                outDirPath = Path.GetDirectoryName(xmindPath);

            //unzip .xmind file
            var tempDir = Path.Combine(Path.GetTempPath(), Path.GetFileNameWithoutExtension(xmindPath));
            // An earlier extraction into the same temp folder is deleted first because
            // ExtractToDirectory does not overwrite existing files.
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(xmindPath, tempDir);

            //read from json
            var contentJsonPath = Path.Combine(tempDir, "content.json");
            var json = File.ReadAllText(contentJsonPath);
            // Only the first array entry's rootTopic is converted.
            var array = JsonConvert.DeserializeObject<XMindRootTopic[]>(json);

            if (isDebug)
            {
                //[for json debug] print to screen
                json = JsonConvert.SerializeObject(array, Formatting.Indented);
                Console.WriteLine(json);
            }

            //get rootTopic from array
            var rootTopic = array.First().rootTopic;

            // Normalization has to run before ToUnity: titles become config file names and element
            // text, and child topics whose title ends up empty are removed from the tree.
            MakeTopicLegal(rootTopic);

            //to unity
            ToUnity(rootTopic, outDirPath);

            Console.WriteLine("success!!! out to " + Path.Combine(outDirPath, "unity"));

            return 0;
        }

        /// <summary>
        /// Maps full-width parentheses and curly quotes to ASCII and newlines to spaces, removes
        /// each (...) group non-greedily and trims, e.g. "app.config\n(note)" becomes "app config"
        /// after the map and then "app.config". Returns null instead of an empty string, which
        /// MakeTopicLegal uses as the removal signal.
        /// </summary>
        private static string MakeTitleLegal(string title)
        {
            title = new string(title
                .Select(c =>
                {
                    if (c == '（')
                        return '(';
                    if (c == '）')
                        return ')';
                    if (c == '“')
                        return '"';
                    if (c == '”')
                        return '"';
                    // Newlines become spaces, so a multi-line title stays on one line as a file
                    // name or inside an XML tag.
                    if (c == '\n')
                        return ' ';
                    return c;
                })
                .ToArray());

            //去除括号里面的文字
            var regex1 = new Regex(@"\([\s\S]*?\)");
            title = regex1.Replace(title, "");

            title = title.Trim();
            if (string.IsNullOrEmpty(title))
                return null;

            return title;
        }

        /// <summary>
        /// Normalizes titles depth-first. A topic whose title becomes null returns at once without
        /// visiting its children, and its parent's RemoveAll then drops it with its whole subtree;
        /// the root has no parent, so it is not removed even when its title becomes null.
        /// </summary>
        private static void MakeTopicLegal(XMindTopic topic)
        {
            topic.title = MakeTitleLegal(topic.title);
            if (topic.title == null)
                return;

            if (topic.children == null || topic.children.attached == null || topic.children.attached.Count() == 0)
                return;

            foreach (var childTopic in topic.children.attached)
            {
                //transfer to children
                MakeTopicLegal(childTopic);
            }

            //remove null by XMindTopic.title
            topic.children.attached.RemoveAll(t => t.title == null);
        }

        /// <summary>
        /// Creates outDir/unity if needed; the config files are written during ToRelationShip,
        /// before relationship.json.
        /// </summary>
        private static void ToUnity(XMindTopic rootTopic, string path)
        {
            path = Path.Combine(path, "unity");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            var relationship = ToRelationShip(rootTopic, path);
            var json = JsonConvert.SerializeObject(relationship, Formatting.Indented);
            File.WriteAllText(Path.Combine(path, "relationship.json"), json);
        }

        /// <summary>
        /// Name is the name attribute of the title's element, e.g. &lt;register
        /// type="IUnityContainer" name="child"/&gt; gives "child".
        /// </summary>
        private static RelationShip ToRelationShip(XMindTopic topic, string path)
        {
            var c1 = new RelationShip();

            c1.Name = ToXElement(topic.title).Attribute("name").Value;

            // A container topic without child topics has no children object and stays empty.
            if (topic.children == null || topic.children.attached == null)
                return c1;

            //trand and filter config
            foreach (var item in topic.children.attached)
            {
                // A child is a nested container only when its title contains both "register" and
                // type="IUnityContainer"; any other child is taken as a config file.
                if (item.title.Contains("register") && item.title.Contains("type=\"IUnityContainer\""))
                {
                    //add container
                    var c2 = ToRelationShip(item, path);
                    c1.Children.Add(c2);
                }
                else
                {
                    //add config file
                    var filename = item.title;
                    // The normalized title is the file name relative to the unity folder;
                    // CombineInside throws for names that resolve outside it, such as ..\x.config.
                    c1.Path.Add(filename);
                    var filePath = CombineInside(path, filename);
                    // The config topic's attached children describe the file, and ToConfig removes
                    // assembly and alias topics from this same list.
                    ToConfig(item.children.attached, filePath);
                }
            }

            return c1;
        }

        /// <summary>
        /// Resolves fileName under baseDir and throws when the full path leaves it; the appended
        /// separator keeps a sibling such as unity2 from passing the case-insensitive prefix test.
        /// </summary>
        private static string CombineInside(string baseDir, string fileName)
        {
            var fullBase = Path.GetFullPath(baseDir);
            if (!fullBase.EndsWith(Path.DirectorySeparatorChar.ToString()))
                fullBase += Path.DirectorySeparatorChar;
            var fullPath = Path.GetFullPath(Path.Combine(fullBase, fileName));
            if (!fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase))
                throw new Exception($"config file \"{fileName}\" is outside of {baseDir}");
            return fullPath;
        }

        /// <summary>
        /// The "&lt;.../&gt;" part of a title is parsed as XML; otherwise the title becomes
        /// an element name, e.g. "container name=\"a\"" gives &lt;container name="a" /&gt;.
        /// Malformed XML throws.
        /// </summary>
        private static XElement ToXElement(string title)
        {
            if (string.IsNullOrEmpty(title))
                return null;

            title = title.Trim();
            if (string.IsNullOrEmpty(title))
                return null;

            //如果是xml
            var regex1 = new Regex(@"\<[\s\S]*/\>");
            // The match is greedy, from the first < to the last />, so text around a single tag is
            // dropped: note <a x="1"/> end parses as <a x="1" />.
            var m = regex1.Match(title);
            if (m.Success)
            {
                return XElement.Parse(m.Value);
            }
            //如果不是xml,则转换为<title/>
            else
            {
                title = $"<{title} />";
                return XElement.Parse(title);
            }
        }

        /// <summary>
        /// Builds nested elements following the topic tree; a topic whose title yields null is left
        /// out with its subtree, and a leaf returns just its own element.
        /// </summary>
        private static XElement ToXElement(XMindTopic topic)
        {
            var c = ToXElement(topic.title);

            if (c == null)
                return null;

            if (topic.children == null || topic.children.attached == null)
                return c;

            foreach (var item in topic.children.attached)
            {
                var element = ToXElement(item);
                if (element == null)
                    continue;

                c.Add(element);
            }

            return c;
        }

        /// <summary>
        /// Writes one config: configSections declaring the unity section handler, then under
        /// &lt;unity&gt; the assembly, namespace and alias entries, then a &lt;container&gt; with
        /// the remaining topics. Missing titles or malformed alias topics throw with filepath in
        /// the message before this file is saved.
        /// </summary>
        private static void ToConfig(List<XMindTopic> topics, string filepath)
        {
            var document = new XDocument();
            var xElement1 = new XElement("configuration");
            document.Add(xElement1);

            var xElement2 = new XElement("configSections");
            xElement1.Add(xElement2);

            var xElement3 = new XElement("section");
            xElement2.Add(xElement3);
            xElement3.Add(new XAttribute("name", "unity"));
            xElement3.Add(new XAttribute("type", "Microsoft.Practices.Unity.Configuration.UnityConfigurationSection,Unity.Configuration"));

            var xElement4 = new XElement("unity");
            xElement1.Add(xElement4);
            // Each namespace becomes a sibling of its assembly under <unity>, added right after it
            // rather than nested inside it.
            var assemblyTopics = topics.FindAll(t => !string.IsNullOrEmpty(t.title) && t.title.Trim().StartsWith("assembly"));
            foreach (var assemblyTopic in assemblyTopics)
            {
                // An assembly topic without children throws here because attached is null.
                foreach (var item1 in assemblyTopic.children.attached)
                {
                    var xElement5 = new XElement("assembly");
                    xElement4.Add(xElement5);
                    if (string.IsNullOrEmpty(item1.title))
                        throw new Exception($"filepath={filepath} error!!!!  because of \"assembly_topic.title==null\"");

                    xElement5.Add(new XAttribute("name", item1.title));
                    // An assembly without namespaces is a leaf topic with no children object.
                    if (item1.children == null || item1.children.attached == null)
                        continue;

                    foreach (var item2 in item1.children.attached)
                    {
                        var xElement6 = new XElement("namespace");
                        xElement4.Add(xElement6);

                        if (string.IsNullOrEmpty(item2.title))
                            throw new Exception($"filepath={filepath} error!!!!  because of \"namespace_topic.title==null\"");

                        xElement6.Add(new XAttribute("name", item2.title));
                    }
                }
            }

            // Each alias child needs exactly one child whose title becomes the type, e.g. Foo with
            // child My.Ns.Foo, MyAsm gives <alias alias="Foo" type="My.Ns.Foo, MyAsm" />.
            var aliasTopics = topics.FindAll(t => t.title.Trim().StartsWith("alias"));
            foreach (var aliasTopic in aliasTopics)
            {
                foreach (var item1 in aliasTopic.children.attached)
                {
                    if (string.IsNullOrEmpty(item1.title))
                        throw new Exception($"filepath={filepath} error!!!!  because of \"alias_topic.title==null\"");
                    if (item1.children == null)
                        throw new Exception($"filepath={filepath} error!!!!  because of \"alias_topic.children == null\"");
                    if (item1.children.attached == null)
                        throw new Exception($"filepath={filepath} error!!!!  because of \"alias_topic.children.attached == null\"");
                    if (item1.children.attached.Count() != 1)
                        throw new Exception($"filepath={filepath} error!!!!  because of \"alias_topic.children.attached.Count()!=1\"");

                    var xElement5 = new XElement("alias");
                    xElement4.Add(xElement5);

                    xElement5.Add(new XAttribute("alias", item1.title));
                    xElement5.Add(new XAttribute("type", item1.children.attached[0].title));
                }
            }

            // RemoveAll changes the config topic's attached list in the tree itself, so only the
            // remaining topics go into <container>.
            topics.RemoveAll(t => t.title.Trim().StartsWith("assembly") || t.title.Trim().StartsWith("alias"));

            var xElement7 = new XElement("container");
            xElement4.Add(xElement7);
            foreach (var item in topics)
            {
                // Each remaining topic becomes an element with its descendants nested, e.g.
                // <register type="A"/> with child <lifetime type="singleton"/> gives a register
                // element that contains the lifetime element.
                var element = ToXElement(item);
                if (element == null)
                    continue;

                xElement7.Add(element);
            }

            // Save overwrites any existing file of the same name.
            document.Save(filepath);
        }
    }
}
