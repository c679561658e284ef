using System.Collections;
using System.Collections.Generic;
using System.Management.Automation;

namespace Obrotro.LTSRAssistant.Utilities
{
    /// <summary>
    /// Reads property values from the objects a PowerShell pipeline returns.
    /// </summary>
    public static class PSHelper
    {
        /// <summary>
        /// Gives the property's value as a string: the first element of a list, or null when the
        /// property is missing or empty.
        /// </summary>
        public static string GetSingleValue(PSObject psObject, string propertyName)
        {
            string[] values = GetValueAsStringArray(psObject, propertyName);
            return (values != null && values.Length > 0) ? values[0] : null;
        }

        /// <summary>
        /// Gives the property's value as strings, one per element of a list, or null when the
        /// property is missing or null.
        /// </summary>
        public static string[] GetValueAsStringArray(PSObject psObject, string propertyName)
        {
            PSPropertyInfo property = psObject == null ? null : psObject.Properties[propertyName];
            object value = property == null ? null : Unwrap(property.Value);
            if (value == null)
            {
                return null;
            }
            if (value is string || !(value is IEnumerable))
            {
                return new string[] { value.ToString() };
            }
            List<string> result = new List<string>();
            foreach (object item in (IEnumerable)value)
            {
                object element = Unwrap(item);
                if (element != null)
                {
                    result.Add(element.ToString());
                }
            }
            return result.ToArray();
        }

        /// <summary>
        /// Gives the version of the PowerShell engine in use.
        /// </summary>
        public static string GetPSVersion()
        {
            return typeof(PSObject).Assembly.GetName().Version.ToString();
        }

        private static object Unwrap(object value)
        {
            PSObject psObject = value as PSObject;
            return psObject == null ? value : psObject.BaseObject;
        }
    }
}
