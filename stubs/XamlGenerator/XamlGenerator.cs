// Stands in for the Windows Phone SDK's XAML build step (MarkupCompilePass1), which generates the .g.cs partial classes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Text;

namespace XamlGenerator
{
    [Generator]
    public sealed class XamlClassGenerator : IIncrementalGenerator
    {
        const string XamlNs = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string PresentationNs = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";

        static readonly string[] PresentationNamespaces =
        {
            "System.Windows.Controls", "System.Windows.Shapes", "System.Windows.Media", "System.Windows.Media.Imaging",
            "System.Windows", "Microsoft.Phone.Controls", "Microsoft.Phone.Shell",
        };

        static readonly string[] Templates = { "DataTemplate", "ControlTemplate", "ItemsPanelTemplate" };

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider
                .Where(f => f.Path.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Combine(context.AnalyzerConfigOptionsProvider)
                .Select((pair, ct) =>
                {
                    var options = pair.Right.GlobalOptions;
                    options.TryGetValue("build_property.projectdir", out var projectDir);
                    options.TryGetValue("build_property.AssemblyName", out var assemblyName);
                    return (Path: pair.Left.Path, Text: pair.Left.GetText(ct)?.ToString(), ProjectDir: projectDir, AssemblyName: assemblyName);
                });

            context.RegisterSourceOutput(files.Combine(context.CompilationProvider), (spc, pair) =>
            {
                var file = pair.Left;
                if (file.Text == null) return;
                XDocument doc;
                try { doc = XDocument.Parse(file.Text); }
                catch (XmlException) { return; }
                var root = doc.Root;
                var xClass = (string)root.Attribute(XName.Get("Class", XamlNs));
                if (string.IsNullOrEmpty(xClass)) return;

                var compilation = pair.Right;
                var fields = new List<(string Name, string Type)>();
                if (root.Name.LocalName != "Application")
                    CollectFields(root, compilation, fields, new HashSet<string>());

                var uri = "/" + file.AssemblyName + ";component/" + RelativePath(file.Path, file.ProjectDir);
                spc.AddSource(xClass + ".g.cs", SourceText.From(Render(xClass, uri, fields), Encoding.UTF8));
            });
        }

        static void CollectFields(XElement element, Compilation compilation, List<(string, string)> fields, HashSet<string> seen)
        {
            var local = element.Name.LocalName;
            if (Templates.Contains(local)) return;
            if (local.IndexOf('.') < 0)
            {
                var name = (string)element.Attribute(XName.Get("Name", XamlNs)) ?? (string)element.Attribute("Name");
                if (!string.IsNullOrEmpty(name) && seen.Add(name))
                    fields.Add((name, ResolveType(element.Name, compilation)));
            }
            foreach (var child in element.Elements())
                CollectFields(child, compilation, fields, seen);
        }

        static string ResolveType(XName name, Compilation compilation)
        {
            var ns = name.NamespaceName;
            IEnumerable<string> candidates = Enumerable.Empty<string>();
            if (ns == PresentationNs)
                candidates = PresentationNamespaces;
            else if (ns.StartsWith("clr-namespace:", StringComparison.Ordinal))
                candidates = new[] { ns.Substring("clr-namespace:".Length).Split(';')[0].Trim() };

            foreach (var candidate in candidates)
            {
                var type = compilation.GetTypeByMetadataName(candidate + "." + name.LocalName);
                if (type != null)
                    return type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
            }
            return compilation.GetTypeByMetadataName("System.Windows.FrameworkElement") != null
                ? "global::System.Windows.FrameworkElement"
                : "object";
        }

        static string RelativePath(string path, string projectDir)
        {
            path = path.Replace('\\', '/');
            var dir = (projectDir ?? "").Replace('\\', '/');
            if (dir.Length > 0 && !dir.EndsWith("/")) dir += "/";
            if (dir.Length > 0 && path.StartsWith(dir, StringComparison.OrdinalIgnoreCase))
                return path.Substring(dir.Length);
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        static string Render(string xClass, string uri, List<(string Name, string Type)> fields)
        {
            var dot = xClass.LastIndexOf('.');
            var ns = dot < 0 ? null : xClass.Substring(0, dot);
            var cls = xClass.Substring(dot + 1);
            var sb = new StringBuilder();
            sb.AppendLine("// <auto-generated/>");
            sb.AppendLine("#nullable disable");
            sb.AppendLine();
            if (ns != null) sb.AppendLine("namespace " + ns).AppendLine("{");
            sb.AppendLine("    partial class " + cls);
            sb.AppendLine("    {");
            foreach (var f in fields)
                sb.AppendLine("        internal " + f.Type + " " + f.Name + ";");
            sb.AppendLine("        private bool _contentLoaded;");
            sb.AppendLine();
            sb.AppendLine("        public void InitializeComponent()");
            sb.AppendLine("        {");
            sb.AppendLine("            if (_contentLoaded) return;");
            sb.AppendLine("            _contentLoaded = true;");
            sb.AppendLine("            global::System.Windows.Application.LoadComponent(this, new global::System.Uri(" +
                          Literal(uri) + ", global::System.UriKind.Relative));");
            foreach (var f in fields)
                sb.AppendLine("            this." + f.Name + " = (" + f.Type + ")this.FindName(" + Literal(f.Name) + ");");
            sb.AppendLine("        }");
            sb.AppendLine("    }");
            if (ns != null) sb.AppendLine("}");
            return sb.ToString();
        }

        static string Literal(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
