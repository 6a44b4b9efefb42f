// Stand-in for Silverlight's Control, its template and the elements that CompassControl uses. A
// template is read from Themes/generic.xaml in the assembly of the DefaultStyleKey type: each element
// that has an x:Name becomes an object of the stand-in class of that name, else a plain element.
// Nothing more of XAML is interpreted.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Xml.Linq;

namespace System.Windows
{
    public class FrameworkElement : UIElement
    {
        internal Dictionary<string, DependencyObject> NameScope = new Dictionary<string, DependencyObject>();

        public virtual void OnApplyTemplate()
        {
        }

        public object FindName(string name)
        {
            DependencyObject element;
            return NameScope.TryGetValue(name, out element) ? element : null;
        }
    }
}

namespace System.Windows.Controls
{
    public class TextBlock : FrameworkElement
    {
    }

    public class Control : FrameworkElement
    {
        private static readonly XNamespace XamlNamespace = "http://schemas.microsoft.com/winfx/2006/xaml";

        internal FrameworkElement TemplateRoot;

        protected object DefaultStyleKey { get; set; }

        public bool ApplyTemplate()
        {
            var styleType = (Type)DefaultStyleKey;
            XDocument themes;
            using (var stream = styleType.Assembly.GetManifestResourceStream("Themes/generic.xaml"))
                themes = XDocument.Load(stream);
            var style = themes.Descendants().First(e => e.Name.LocalName == "Style" && Targets(e, styleType));
            var root = style.Descendants().First(e => e.Name.LocalName == "ControlTemplate").Elements().First();

            TemplateRoot = (Create(root) as FrameworkElement) ?? new FrameworkElement();
            foreach (var element in root.DescendantsAndSelf())
            {
                var name = (string)element.Attribute(XamlNamespace + "Name");
                if (name != null)
                    TemplateRoot.NameScope[name] = element == root ? TemplateRoot : Create(element);
            }
            OnApplyTemplate();
            return true;
        }

        protected DependencyObject GetTemplateChild(string childName)
        {
            return TemplateRoot.FindName(childName) as DependencyObject;
        }

        /// <summary>
        /// True when the style's TargetType, such as local:CompassControl, names the type.
        /// </summary>
        private static bool Targets(XElement style, Type type)
        {
            var parts = ((string)style.Attribute("TargetType") ?? "").Split(':');
            var ns = parts.Length == 2 ? style.GetNamespaceOfPrefix(parts[0]) : null;
            return ns != null && ns.NamespaceName.Split(';')[0] == "clr-namespace:" + type.Namespace && parts[1] == type.Name;
        }

        private static DependencyObject Create(XElement element)
        {
            var type = typeof(Control).Assembly.GetTypes().FirstOrDefault(t => t.Name == element.Name.LocalName
                && typeof(DependencyObject).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null);
            return (DependencyObject)Activator.CreateInstance(type ?? typeof(FrameworkElement));
        }
    }
}

namespace System.Windows.Documents
{
    public class Run : DependencyObject
    {
        public string Text { get; set; }
    }
}

namespace System.Windows.Media
{
    public class CompositeTransform : DependencyObject
    {
        public double Rotation { get; set; }
    }

    public static class VisualTreeHelper
    {
        /// <summary>
        /// A control's only child is the root of its applied template.
        /// </summary>
        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((Control)reference).TemplateRoot;
        }
    }
}
