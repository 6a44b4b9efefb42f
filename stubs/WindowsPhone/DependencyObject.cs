// Stand-in for Silverlight's dependency properties (System.Windows): values kept per object, the
// metadata's default until set, and the changed callback called when a set changes the value.
using System;
using System.Collections.Generic;

namespace System.Windows
{
    public delegate void PropertyChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e);

    public class PropertyMetadata
    {
        public PropertyMetadata(object defaultValue, PropertyChangedCallback propertyChangedCallback)
        {
            DefaultValue = defaultValue;
            PropertyChangedCallback = propertyChangedCallback;
        }

        public object DefaultValue { get; private set; }
        public PropertyChangedCallback PropertyChangedCallback { get; private set; }
    }

    public class DependencyPropertyChangedEventArgs
    {
        internal DependencyPropertyChangedEventArgs(object oldValue, object newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public object OldValue { get; private set; }
        public object NewValue { get; private set; }
    }

    public class DependencyProperty
    {
        private DependencyProperty(PropertyMetadata metadata)
        {
            Metadata = metadata;
        }

        internal PropertyMetadata Metadata { get; private set; }

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata)
        {
            // The name, property type and owner type are ignored, so registering one name twice
            // gives two separate properties; Silverlight throws on a duplicate name for the same
            // owner.
            return new DependencyProperty(typeMetadata);
        }
    }

    public class DependencyObject
    {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();

        public object GetValue(DependencyProperty dp)
        {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.Metadata.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value)
        {
            var oldValue = GetValue(dp);
            values[dp] = value;
            var callback = dp.Metadata.PropertyChangedCallback;
            if (callback != null && !Equals(oldValue, value))
                callback(this, new DependencyPropertyChangedEventArgs(oldValue, value));
        }
    }

    public enum Visibility
    {
        Visible,
        Collapsed,
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class TemplatePartAttribute : Attribute
    {
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class PropertyPath
    {
        public PropertyPath(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }
    }

    public class UIElement : DependencyObject
    {
        /// <summary>
        /// A plain property here, not a dependency property as in Silverlight, so setting it runs
        /// no changed callback.
        /// </summary>
        public Visibility Visibility { get; set; }
    }
}
