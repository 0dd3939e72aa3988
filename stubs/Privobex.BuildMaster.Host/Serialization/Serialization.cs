// Stand-in for the server's persisted-object XML (Privobex.Serialization).
using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Privobex.Serialization
{
    public static class DesignDefinition
    {
        public static object Load(string xml) => PersistedObject.Deserialize(xml);
    }

    public static class SlimActivator
    {
        public static object CreateInstance(Type type) => Activator.CreateInstance(type, true);
    }

    public static class PersistedObject
    {
        public static string Serialize(object instance)
        {
            var type = instance.GetType();
            var properties = new XElement("Properties");
            foreach (var property in GetProperties(type))
            {
                var value = property.GetValue(instance);
                if (value is object[] children && !(value is string[]))
                    properties.Add(new XElement(property.Name, children.Select(c => XElement.Parse(Serialize(c)))));
                else if (value != null)
                    properties.SetAttributeValue(property.Name, value is string[] items ? string.Join("\n", items) : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture));
            }

            return new XElement(type.FullName, new XAttribute("Assembly", type.Assembly.GetName().Name), properties).ToString(SaveOptions.DisableFormatting);
        }

        public static object Deserialize(string xml)
        {
            var element = XElement.Parse(xml);
            var assemblyName = (string)element.Attribute("Assembly");
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => assemblyName == null || a.GetName().Name == assemblyName)
                .Select(a => a.GetType(element.Name.LocalName))
                .FirstOrDefault(t => t != null)
                ?? Type.GetType(element.Name.LocalName + ", " + assemblyName, true);

            var instance = Activator.CreateInstance(type, true);
            var properties = element.Element("Properties");
            if (properties != null)
            {
                foreach (var property in GetProperties(type))
                {
                    var value = (string)properties.Attribute(property.Name);
                    var children = properties.Element(property.Name);
                    if (children != null && property.PropertyType.IsArray)
                    {
                        var items = children.Elements().Select(c => Deserialize(c.ToString())).ToArray();
                        var array = Array.CreateInstance(property.PropertyType.GetElementType(), items.Length);
                        Array.Copy(items, array, items.Length);
                        property.SetValue(instance, array);
                    }
                    else if (value != null)
                        property.SetValue(instance, ConvertValue(value, property.PropertyType));
                }
            }

            return instance;
        }

        private static PropertyInfo[] GetProperties(Type type)
        {
            return type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0)
                .Where(p => p.PropertyType.IsArray || TypeDescriptor.GetConverter(p.PropertyType).CanConvertFrom(typeof(string)))
                .ToArray();
        }

        private static object ConvertValue(string value, Type type)
        {
            if (type == typeof(string[]))
                return value.Length == 0 ? new string[0] : value.Split('\n');

            return TypeDescriptor.GetConverter(type).ConvertFromInvariantString(value);
        }
    }
}
