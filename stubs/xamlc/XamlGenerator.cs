// Stand-in for the phone's XAML compiler: for each .xaml file handed in as an AdditionalFile it
// writes the partial class of x:Class, an internal field per x:Name and InitializeComponent().
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using Microsoft.CodeAnalysis;

namespace XamlCompiler
{
    [Generator]
    public class XamlGenerator : IIncrementalGenerator
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        static readonly string[] PresentationNamespaces = { "System.Windows.Controls", "System.Windows", "System.Windows.Media" };

        public void Initialize(IncrementalGeneratorInitializationContext context)
        {
            var files = context.AdditionalTextsProvider.Where(f => f.Path.EndsWith(".xaml"));
            context.RegisterSourceOutput(files.Combine(context.CompilationProvider), (spc, pair) =>
            {
                var text = pair.Left.GetText(spc.CancellationToken);
                if (text == null) return;
                var root = XDocument.Parse(text.ToString()).Root;
                var cls = (string)root.Attribute(X + "Class");
                if (cls == null) return;
                var file = System.IO.Path.GetFileName(pair.Left.Path);
                int dot = cls.LastIndexOf('.');
                var sb = new StringBuilder();
                sb.AppendLine("namespace " + cls.Substring(0, dot) + " {");
                sb.AppendLine("partial class " + cls.Substring(dot + 1) + " {");
                var names = new List<KeyValuePair<string, string>>();
                Collect(root, pair.Right, names);
                foreach (var n in names)
                    sb.AppendLine("internal " + n.Value + " " + n.Key + ";");
                sb.AppendLine("private bool _contentLoaded;");
                sb.AppendLine("public void InitializeComponent() {");
                sb.AppendLine("if (_contentLoaded) return; _contentLoaded = true;");
                sb.AppendLine("global::System.Windows.Application.LoadComponent(this, new global::System.Uri(\"/" +
                    pair.Right.AssemblyName + ";component/" + file + "\", global::System.UriKind.Relative));");
                foreach (var n in names)
                    sb.AppendLine("this." + n.Key + " = (" + n.Value + ")this.FindName(\"" + n.Key + "\");");
                sb.AppendLine("}}}");
                spc.AddSource(file + ".g.cs", sb.ToString());
            });
        }

        // Names inside a DataTemplate belong to each made row, not to the page.
        static void Collect(XElement e, Compilation compilation, List<KeyValuePair<string, string>> names)
        {
            if (e.Name.LocalName == "DataTemplate") return;
            var name = (string)e.Attribute(X + "Name");
            if (name != null && e.Parent != null)
                names.Add(new KeyValuePair<string, string>(name, "global::" + TypeName(e.Name, compilation)));
            foreach (var child in e.Elements())
                Collect(child, compilation, names);
        }

        static string TypeName(XName name, Compilation compilation)
        {
            var ns = name.NamespaceName;
            IEnumerable<string> candidates = ns == Presentation ? PresentationNamespaces
                : new[] { ns.Substring("clr-namespace:".Length).Split(';')[0] };
            foreach (var c in candidates)
            {
                var type = compilation.GetTypeByMetadataName(c + "." + name.LocalName);
                if (type != null) return type.ToDisplayString();
            }
            // An element whose type cannot be found gets an object field here, where the real XAML
            // build stops with an error.
            return "System.Object";
        }
    }
}
