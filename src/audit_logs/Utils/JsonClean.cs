/*
 * Strips null values from Json.NET trees before comparison. CleanJObject removes null-valued
 * properties in place and recurses into nested objects and arrays. CleanJArray builds a new array
 * without null items, cleaning each object item.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System;
using Newtonsoft.Json.Linq;

namespace audit_logs.Utils
{

    public static class JsonClean
    {
        public static JObject CleanJObject(JObject obj)
        {
            // Copied to a list first because removing a property while enumerating
            // obj.Properties() would break that enumeration.
            var propertiesToRemove = obj.Properties().ToList();
            foreach (var prop in propertiesToRemove)
            {


                if (prop.Value.Type == JTokenType.Null)
                {
                    prop.Remove();
                }
                else if (prop.Value.Type == JTokenType.Object)
                {
                    prop.Value = CleanJObject((JObject)prop.Value);
                }
                else if (prop.Value.Type == JTokenType.Array)
                {
                    prop.Value = CleanJArray((JArray)prop.Value);
                }
            }

            return obj;
        }

        public static JArray CleanJArray(JArray array)
        {
            var newArray = new JArray();
            foreach (var item in array)
            {
                if (item.Type == JTokenType.Object)
                {
                    newArray.Add(CleanJObject((JObject)item));
                }
                else if (item.Type != JTokenType.Null)
                {
                    // Non-object items, including nested arrays, are copied as they are, so nulls
                    // inside an inner array remain.
                    newArray.Add(item);
                }
            }
            return newArray;
        }
    }
}
