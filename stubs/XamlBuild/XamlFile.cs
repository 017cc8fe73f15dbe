// Stand-in for the phone SDK's markup compiler: reads one .xaml file into what the generated half of its
// x:Class needs (class name, component path, named elements with the CLR types their tags may stand for).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace XamlBuild
{
    /// <summary>
    /// A named element of the page: its x:Name and the full type names its tag may stand for, in the order to try.
    /// </summary>
    internal sealed class NamedElement : IEquatable<NamedElement>
    {
        public readonly string Name;
        public readonly string[] Candidates;

        public NamedElement(string name, string[] candidates)
        {
            Name = name;
            Candidates = candidates;
        }

        public bool Equals(NamedElement other)
        {
            return other != null && Name == other.Name && Candidates.SequenceEqual(other.Candidates);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as NamedElement);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }
    }

    /// <summary>
    /// One .xaml file with x:Class. Compared by value so the incremental pipeline can reuse it.
    /// </summary>
    internal sealed class XamlFile : IEquatable<XamlFile>
    {
        private const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        // Where the default (presentation) namespace's tags live in the phone platform stand-in.
        private static readonly string[] s_presentationClrNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows.Shapes", "System.Windows.Media",
            "System.Windows.Media.Animation", "System.Windows.Documents", "System.Windows"
        };

        // Elements whose contents are templates or resources: names inside them are not fields of the page.
        private static readonly HashSet<string> s_skippedTags = new HashSet<string>
        {
            "ControlTemplate", "DataTemplate", "ItemsPanelTemplate", "HierarchicalDataTemplate", "Style", "ResourceDictionary"
        };

        public readonly string ClassName;
        public readonly string ComponentPath;
        public readonly NamedElement[] Elements;

        private XamlFile(string className, string componentPath, NamedElement[] elements)
        {
            ClassName = className;
            ComponentPath = componentPath;
            Elements = elements;
        }

        /// <summary>
        /// Reads the file; null when it has no x:Class (resource dictionaries, themes) or is not well-formed XML.
        /// </summary>
        public static XamlFile Read(string path, string text, string projectDir)
        {
            XElement root;
            try
            {
                root = XDocument.Parse(text).Root;
            }
            catch (XmlException)
            {
                return null;
            }
            string className = (string)root?.Attribute(XName.Get("Class", XamlNs));
            if (string.IsNullOrWhiteSpace(className))
            {
                return null;
            }

            var elements = new List<NamedElement>();
            Collect(root, elements);
            return new XamlFile(className.Trim(), ComponentPathOf(path, projectDir), elements.ToArray());
        }

        /// <summary>
        /// The path the app's pack URIs use: relative to the project's src/ folder (else to the project), with forward slashes.
        /// </summary>
        private static string ComponentPathOf(string path, string projectDir)
        {
            path = path.Replace('\\', '/');
            if (!string.IsNullOrEmpty(projectDir))
            {
                string dir = projectDir.Replace('\\', '/').TrimEnd('/') + "/";
                foreach (string prefix in new[] { dir + "src/", dir })
                {
                    if (path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        return path.Substring(prefix.Length);
                    }
                }
            }
            int src = path.LastIndexOf("/src/", StringComparison.OrdinalIgnoreCase);
            return src >= 0 ? path.Substring(src + 5) : path.Substring(path.LastIndexOf('/') + 1);
        }

        private static void Collect(XElement element, List<NamedElement> elements)
        {
            string tag = element.Name.LocalName;
            if (s_skippedTags.Contains(tag) || tag.EndsWith(".Resources", StringComparison.Ordinal))
            {
                return;
            }
            if (tag.IndexOf('.') < 0)
            {
                string name = (string)element.Attribute(XName.Get("Name", XamlNs)) ?? (string)element.Attribute("Name");
                if (!string.IsNullOrWhiteSpace(name) && !elements.Any(e => e.Name == name))
                {
                    elements.Add(new NamedElement(name.Trim(), CandidatesOf(element.Name.NamespaceName, tag)));
                }
            }
            foreach (XElement child in element.Elements())
            {
                Collect(child, elements);
            }
        }

        /// <summary>
        /// Full type names the tag may stand for: the presentation namespace's CLR namespaces, or the one a clr-namespace names.
        /// </summary>
        private static string[] CandidatesOf(string xmlns, string tag)
        {
            if (xmlns == PresentationNs)
            {
                return s_presentationClrNamespaces.Select(ns => ns + "." + tag).ToArray();
            }
            if (xmlns.StartsWith("clr-namespace:", StringComparison.Ordinal))
            {
                string ns = xmlns.Substring("clr-namespace:".Length).Split(';')[0].Trim();
                return new[] { ns.Length == 0 ? tag : ns + "." + tag };
            }
            return new string[0];
        }

        public bool Equals(XamlFile other)
        {
            return other != null && ClassName == other.ClassName && ComponentPath == other.ComponentPath
                && Elements.SequenceEqual(other.Elements);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as XamlFile);
        }

        public override int GetHashCode()
        {
            return ClassName.GetHashCode() ^ ComponentPath.GetHashCode();
        }
    }
}
