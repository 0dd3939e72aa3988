// Stand-in for the server's data helpers (Privobex.Data) and its code domains (Privobex.BuildMaster.Data.Domains).
using System;
using System.Linq;
using System.Reflection;

namespace Privobex.Data
{
    public struct YNIndicator
    {
        private readonly bool value;

        private YNIndicator(bool value)
        {
            this.value = value;
        }

        public static explicit operator YNIndicator(char value)
        {
            return value switch
            {
                'Y' or 'y' => new YNIndicator(true),
                'N' or 'n' => new YNIndicator(false),
                _ => throw new InvalidCastException($"'{value}' is not a Y/N indicator.")
            };
        }
        public static explicit operator YNIndicator(string value)
        {
            return value?.Length == 1 ? (YNIndicator)value[0] : throw new InvalidCastException($"\"{value}\" is not a Y/N indicator.");
        }
        public static explicit operator bool(YNIndicator value) => value.value;
    }

    /// <summary>
    /// A domain is a class whose public constant fields name its codes.
    /// </summary>
    public static class DataDomain<TDomain>
    {
        public static string GetName(object code)
        {
            return typeof(TDomain)
                .GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(f => f.IsLiteral && string.Equals(Convert.ToString(f.GetRawConstantValue()), Convert.ToString(code), StringComparison.OrdinalIgnoreCase))
                ?.Name;
        }
    }
}

namespace Privobex.BuildMaster.Data.Domains
{
    public sealed class ExecutionStatus
    {
        public const string Pending = "P";
        public const string Succeeded = "S";
        public const string Failed = "F";

        private ExecutionStatus()
        {
        }
    }

    public sealed class DeployableInclusionTypes
    {
        public const string Included = "I";
        public const string Referenced = "R";
        public const string NotIncluded = "N";

        private DeployableInclusionTypes()
        {
        }
    }

    public sealed class ProviderTypes
    {
        public const string SourceControl = "S";
        public const string Database = "D";

        private ProviderTypes()
        {
        }
    }
}
