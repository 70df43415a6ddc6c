using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Dormerio.Helper
{
    /// <summary>
    /// Object extensions class
    /// </summary>
    public static class ObjectExtensions
    {
        /// <summary>
        /// Dumps the properties of an object
        /// </summary>
        /// <param name="obj">Object name</param>
        /// <param name="result">Dictionary result to capture key and corresponding value of the key object pair</param>
        /// <returns>Return true or false</returns>
        public static bool DumpProperties(this object obj, Dictionary<string, string> result)
        {
            bool post = false;
            var pds = TypeDescriptor.GetProperties(obj);
            foreach (PropertyDescriptor pd in pds)
            {
                Type t = pd.PropertyType;
                // Only value types and strings are recorded; nested objects and collections are
                // never compared.
                if (t.IsValueType || t == typeof(string))
                {
                    string strwr = pd.IsReadOnly ? "[ro]" : "[rw]";
                    string key = strwr + pd.Name + "=";
                    // A null value is recorded as "< >".
                    string value = (pd.GetValue(obj) ?? "< >").ToString();
                    if (result.ContainsKey(key))
                    {
                        if (result[key] != value)
                        {
                            // The stored value keeps growing: "1" then "2" gives "1->2", and a
                            // third dump compares against "1->2", so any later value counts as
                            // changed.
                            result[key] = result[key] + "->" + value;
                            post = true;
                        }
                    }
                    else
                    {
                        // A first dump into an empty dictionary only adds entries and always
                        // returns false.
                        result.Add(key, value);
                    }
                }
            }

            return post;
        }
    }
}
