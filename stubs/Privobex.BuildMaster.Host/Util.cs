// Stand-in for the server's helper class (Privobex.BuildMaster.Util).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Privobex.BuildMaster.Extensibility;
using Privobex.BuildMaster.Variables;
using Privobex.Serialization;

namespace Privobex.BuildMaster
{
    public static class Util
    {
        public static string CoalesceStr(params object[] values)
        {
            return values.Select(v => v?.ToString()).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        }

        public static string NullIf(this string value, string nullValue) => value == nullValue ? null : value;

        public static SwitchBuilder<TValue, TResult> Switch<TValue, TResult>(TValue value) => new SwitchBuilder<TValue, TResult>(value);

        public sealed class SwitchBuilder<TValue, TResult>
        {
            private readonly TValue value;
            private bool matched;
            private TResult result;

            internal SwitchBuilder(TValue value)
            {
                this.value = value;
            }

            public SwitchBuilder<TValue, TResult> Case(TValue value, TResult result)
            {
                if (!this.matched && EqualityComparer<TValue>.Default.Equals(this.value, value))
                {
                    this.matched = true;
                    this.result = result;
                }

                return this;
            }

            public TResult End()
            {
                if (!this.matched)
                    throw new ArgumentOutOfRangeException(nameof(value), this.value, "No case matches the value.");

                return this.result;
            }
        }

        public static class Persistence
        {
            public static string SerializeToPersistedObjectXml(object instance) => PersistedObject.Serialize(instance);
            public static object DeserializeFromPersistedObjectXml(string xml) => PersistedObject.Deserialize(xml);
        }

        public static class Bool
        {
            public static bool ParseF(string value) => bool.TryParse(value, out var result) && result;
        }

        public static class Artifacts
        {
            public static string GetFullArtifactPath(string basePath, int applicationId, string releaseNumber, string buildNumber, int deployableId, string artifactName)
            {
                return Path.Combine(basePath, "A" + applicationId, releaseNumber ?? string.Empty, buildNumber ?? string.Empty, "D" + deployableId, artifactName + ".zip");
            }
        }

        public static class Variables
        {
            public static void ApplyVariableReplacementsToPersistentProperties(IExtensible instance, StandardVariableEvaluationContext context)
            {
                foreach (var property in instance.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
                {
                    if (property.PropertyType == typeof(string))
                        property.SetValue(instance, context.Replace((string)property.GetValue(instance)));
                    else if (property.PropertyType == typeof(string[]) && property.GetValue(instance) is string[] values)
                        property.SetValue(instance, values.Select(context.Replace).ToArray());
                }
            }
        }
    }
}
