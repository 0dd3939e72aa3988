/*
 * Resolves an operation's configured property values from a parsed action statement, without
 * binding an instance of the operation. A value is taken from the first of these that applies: the
 * single positional argument when the operation type declares a default property, then a named
 * argument matching one of the property's script aliases, then the property's string DefaultValue
 * attribute. If none applies, an empty default value is returned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Extensibility.Operations;
using Privobex.ExecutionEngine;

namespace Privobex.BuildMaster.Shims.Operations
{
    internal sealed class OperationConfiguration : IOperationConfiguration
    {
        private readonly ActionStatement statement;
        private readonly string defaultPropertyName;
        private readonly OperationConfigurationValue defaultArgumentValue;
        /// <summary>
        /// Maps property names to their script aliases; it is built by reflection on the first
        /// lookup and reused afterwards.
        /// </summary>
        private readonly Lazy<ILookup<string, string>> namedArgumentPropertyMap;
        private readonly Type operationType;

        public OperationConfiguration(Type operationType, ActionStatement statement)
        {
            if (operationType == null)
                throw new ArgumentNullException("operationType");
            if (statement == null)
                throw new ArgumentNullException("statement");

            this.statement = statement;
            this.operationType = operationType;
            var defName = this.operationType.GetCustomAttribute<DefaultPropertyAttribute>()?.Name;
            // Only exactly one positional argument is treated as the default property's value;
            // with zero or several, the default property is looked up by alias like any other.
            if (!string.IsNullOrEmpty(defName) && statement.PositionalArguments.Count == 1)
            {
                this.defaultPropertyName = defName;
                this.defaultArgumentValue = new OperationConfigurationValue(statement.PositionalArguments[0]);
            }

            this.namedArgumentPropertyMap = new Lazy<ILookup<string, string>>(() => GetNamedArgumentPropertyMap(this.operationType));
        }

        public OperationConfigurationValue this[string propertyName]
        {
            get
            {
                return this.GetValue(propertyName);
            }
        }

        private OperationConfigurationValue GetValue(string propertyName)
        {
            if (propertyName == this.defaultPropertyName)
                return this.defaultArgumentValue;

            // A lookup returns an empty sequence for an unknown name, so properties without
            // aliases skip this loop. For CommentText with alias Text, an argument Text=hello
            // yields "hello", and with several aliases the first one present wins.
            foreach (var key in this.namedArgumentPropertyMap.Value[propertyName])
            {
                string value;
                if (this.statement.Arguments.TryGetValue(key, out value))
                    return new OperationConfigurationValue(value);
            }

            // Only string defaults are used; a DefaultValue of another type, such as a bool,
            // becomes null through the as cast and is skipped.
            var propDefValue = (this.operationType.GetProperty(propertyName)?.GetCustomAttribute<DefaultValueAttribute>()?.Value) as string;
            if (propDefValue != null)
                return new OperationConfigurationValue(propDefValue);

            return default(OperationConfigurationValue);
        }

        /// <summary>
        /// Pairs each public instance property with every non-empty ScriptAlias on it, so one
        /// property can map to several argument names.
        /// </summary>
        private static ILookup<string, string> GetNamedArgumentPropertyMap(Type operationType)
        {
            return (from p in operationType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                    from a in p.GetCustomAttributes<ScriptAliasAttribute>()
                    where !string.IsNullOrEmpty(a.Alias)
                    select new KeyValuePair<string, string>(p.Name, a.Alias))
                   .ToLookup(p => p.Key, p => p.Value);
        }
    }
}
