/*
 * Turns an object's public properties into a dictionary of PowerShell-ready strings and skips null
 * values.
 */
using System.Collections.Generic;

namespace JalnoNia._Common.Dto
{
    public static class InputDtoConverter
    {
        public const string PowershellTrue = "$True";
        public const string PowershellFalse = "$False";

        /// <summary>
        /// Only an exact bool maps to $True or $False, and anything else uses ToString, so the int
        /// 3 becomes "3".
        /// </summary>
        public static string ConvertToValidPowershellValue(object propValue)
        {
            if (propValue.GetType() == typeof(bool))
            {
                return (bool)propValue == false ? PowershellFalse : PowershellTrue;
            }
            else
            {
                return propValue.ToString();
            }
        }

        public static Dictionary<string, string> CreateDictFromObjProperties(object o)
        {
            var dict = new Dictionary<string, string>();
            // GetProperties returns public instance properties, inherited ones included.
            var allProps = new List<System.Reflection.PropertyInfo>(o.GetType().GetProperties());

            foreach (var prop in allProps)
            {
                var propValue = prop.GetValue(o, null);
                // A null property leaves its key absent rather than empty.
                if (propValue != null)
                {
                    dict.Add(prop.Name, ConvertToValidPowershellValue(propValue));
                }
            }
            return dict;
        }
    }
}
