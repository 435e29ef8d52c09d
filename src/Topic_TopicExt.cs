/*
 * Converts an .xmind file into Unity XML config files plus a relationship.json index, reading the
 * map through untyped JSON tokens. The public ToUnity unzips the file into a temp folder and turns
 * the first rootTopic in content.json into a Topic tree via ToTopic. It then hands that tree to
 * the private ToUnity, which writes into a "unity" subfolder. ToRelationShip walks the tree:
 * topics marked "(config文件)" become config files written by ToConfig, and all others become nested
 * RelationShip nodes. Inside a config, ToXElement(string) parses each title into an element, and
 * ToXElement(Topic) nests those elements following the topic hierarchy.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.IO.Compression;

namespace Xmind2UnityConfigCore
{
    /// <summary>
    /// Plain tree of titles built by ToTopic; children starts as an empty list, so a leaf has an
    /// empty list rather than null.
    /// </summary>
    public class Topic
    {
        public string title;
        public List<Topic> children = new List<Topic>();
    }

    public static class TopicExt
    {
        /// <summary>
        /// Returns -1 without writing anything when the .xmind file is missing, and 0 after
        /// writing; other failures surface as exceptions rather than as a return code.
        /// </summary>
        public static int ToUnity(string xmindPath, string outDirPath)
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
            // The temp folder is named after the file, e.g. design.xmind extracts to
            // <temp>/design; an earlier extraction is deleted first because ExtractToDirectory
            // does not overwrite existing files.
            if (Directory.Exists(tempDir))
                Directory.Delete(tempDir, true);
            ZipFile.ExtractToDirectory(xmindPath, tempDir);

            //read from json
            var contentJsonPath = Path.Combine(tempDir, "content.json");
            var json = File.ReadAllText(contentJsonPath);
            // content.json is read as a JSON array; only the first entry's rootTopic is converted,
            // and any further entries are ignored.
            var array = JsonConvert.DeserializeObject(json) as JArray;

            //get rootTopic from array
            var jObject = array.First() as JObject;
            var jRootTopic = jObject["rootTopic"] as JObject;

            //convert rootTopic from jcontent to struct
            var rootTopic = ToTopic(jRootTopic);

            //to unity
            ToUnity(rootTopic, outDirPath);

            // The printed folder is the "unity" subfolder that the private ToUnity creates under
            // outDirPath.
            Console.WriteLine("success!!! out to " + Path.Combine(outDirPath, "unity"));

            return 0;
        }

        /// <summary>
        /// Recursively copies title and children.attached from a topic JSON object; Regex.Unescape
        /// resolves backslash escape sequences left in the title text.
        /// </summary>
        private static Topic ToTopic(JObject jObject)
        {
            Topic topic = new Topic();

            topic.title = Regex.Unescape(jObject["title"].ToString());

            if (jObject.ContainsKey("children"))
            {
                var childJObject = jObject["children"] as JObject;
                // Without an attached array the topic is returned as a leaf; other keys inside
                // children are not read.
                if (!childJObject.ContainsKey("attached"))
                { return topic; }
                var childJArray = childJObject["attached"] as JArray;
                foreach (var childItem in childJArray)
                {
                    topic.children.Add(ToTopic((JObject)childItem));
                }
            }

            return topic;
        }

        /// <summary>
        /// Creates outDir/unity if needed; ToRelationShip writes every config file into that folder
        /// as a side effect before relationship.json is serialized and written.
        /// </summary>
        private static void ToUnity(Topic rootTopic, string path)
        {
            path = Path.Combine(path, "unity");
            if (!Directory.Exists(path))
                Directory.CreateDirectory(path);

            var relationShip = ToRelationShip(rootTopic, path);
            var json = JsonConvert.SerializeObject(relationShip, Formatting.Indented);
            File.WriteAllText(Path.Combine(path, "relationship.json"), json);
        }

        /// <summary>
        /// Builds one node per container topic; Name is the name attribute parsed from the title,
        /// e.g. &lt;container name="main"/&gt; gives "main".
        /// </summary>
        private static RelationShip ToRelationShip(Topic topic, string path)
        {
            var c1 = new RelationShip();

            c1.Name = ToXElement(topic.title).Attribute("name").Value;

            foreach (var item in topic.children)
            {
                // A child whose title contains the "(config文件)" marker is a config file; every
                // other child is treated as a nested container and recursed into.
                if (item.title.Contains("(config文件)"))
                {
                    // Only the first line of the title, trimmed, is the file name, e.g.
                    // "app.config\n(config文件)" gives "app.config"; the name is stored relative to
                    // the unity folder.
                    var filename = item.title.Split('\n')[0].Trim();
                    c1.Path.Add(filename);
                    var filePath = CombineInside(path, filename);
                    ToConfig(item.children, filePath);
                }
                else
                {
                    var c2 = ToRelationShip(item, path);
                    c1.Children.Add(c2);
                }

            }

            return c1;
        }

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
        /// Turns a free-form title into an element: (...) groups are removed, the text inside
        /// &lt;.../&gt; is kept if present, and the rest is split into an element name followed by
        /// name="value" tokens. For example, "(note)&lt;register type="A" mapTo="B"/&gt;" becomes
        /// &lt;register type="A" mapTo="B" /&gt;. Returns null when nothing is left.
        /// </summary>
        private static XElement ToXElement(string title)
        {
            // Full-width parentheses and curly quotes are mapped to ASCII first, so the ASCII-only
            // regexes below also match them.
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
                    return c;
                })
                .ToArray());
            //去除括号里面的文字
            var regex1 = new Regex(@"\([\s\S]*?\)");
            // Non-greedy, so "(a) x (b)" loses both groups and keeps " x " instead of everything
            // from the first ( to the last ).
            title = regex1.Replace(title, "");

            if (string.IsNullOrEmpty(title))
                return null;

            //选取<...>的部分
            var regex2 = new Regex(@"\<([\s\S]*)/\>");
            // Greedy, so with several tags the captured text runs from the first < to the last />.
            var m = regex2.Match(title);
            if (m.Success)
            {
                title = m.Groups[1].Value;
            }

            title = title.Trim();
            if (string.IsNullOrEmpty(title))
                return null;

            var regex3 = new Regex(@"(\S+)\s*=\s*""([\s\S]*)""");
            // Splitting on spaces and newlines makes each attribute a single token, so a value
            // containing a space is not recognized; tokens that do not match name="value" are
            // ignored.
            var strs = title.Split('\n', ' ');
            var name = strs.First().Trim();
            var xElement = new XElement(name);
            for (int i = 1; i < strs.Length; i++)
            {
                //得到一个属性
                var valueStr = strs[i].Trim();
                m = regex3.Match(valueStr);
                if (m.Success)
                {
                    var p_name = m.Groups[1].Value;
                    var p_value = m.Groups[2].Value;
                    xElement.Add(new XAttribute(p_name, p_value));
                }
            }

            return xElement;
        }

        /// <summary>
        /// Converts a topic and its descendants into nested elements; a topic whose title yields
        /// null is dropped together with its whole subtree.
        /// </summary>
        private static XElement ToXElement(Topic topic)
        {
            var c = ToXElement(topic.title);

            if (c == null)
                return null;

            foreach (var item in topic.children)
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
        /// &lt;unity&gt; the assembly, namespace and alias declarations, then a &lt;container&gt;
        /// holding the remaining topics.
        /// </summary>
        private static void ToConfig(List<Topic> topics, string filepath)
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
            // Each child of an assembly topic becomes <assembly name=...> and each grandchild
            // becomes <namespace name=...>; namespaces are added directly under <unity> right
            // after their assembly, not nested inside it.
            var assemblyTopics = topics.FindAll(t => t.title.Trim().StartsWith("assembly"));
            foreach (var assemblyTopic in assemblyTopics)
            {
                foreach (var item1 in assemblyTopic.children)
                {
                    var xElement5 = new XElement("assembly");
                    xElement4.Add(xElement5);
                    xElement5.Add(new XAttribute("name", item1.title));
                    foreach (var item2 in item1.children)
                    {
                        var xElement6 = new XElement("namespace");
                        xElement4.Add(xElement6);
                        xElement6.Add(new XAttribute("name", item2.title));
                    }
                }
            }

            // Each alias child gives <alias alias=title type=...>, taking the type from its first
            // child's title.
            var aliasTopics = topics.FindAll(t => t.title.Trim().StartsWith("alias"));
            foreach (var aliasTopic in aliasTopics)
            {
                foreach (var item1 in aliasTopic.children)
                {
                    var xElement5 = new XElement("alias");
                    xElement4.Add(xElement5);
                    xElement5.Add(new XAttribute("alias", item1.title));
                    xElement5.Add(new XAttribute("type", item1.children[0].title));
                }
            }

            // This removes the assembly and alias topics from the list that was passed in, which
            // is the config topic's own children list, so the Topic tree itself changes and only
            // the remaining topics reach <container>.
            topics.RemoveAll(t => t.title.Trim().StartsWith("assembly") || t.title.Trim().StartsWith("alias"));

            var xElement7 = new XElement("container");
            xElement4.Add(xElement7);
            foreach (var item in topics)
            {
                var element = ToXElement(item);
                if (element == null)
                    continue;
                xElement7.Add(element);
            }

            // Save overwrites any existing file at filepath.
            document.Save(filepath);
        }
    }
}
