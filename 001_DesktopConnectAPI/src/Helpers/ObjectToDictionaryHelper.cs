/*
 * Turns a request object's public properties, inherited ones included, into name/value pairs,
 * as FormUrlEncodedContent takes them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace DesktopConnect.API.Helpers
{
    public static class ObjectToDictionaryHelper
    {
        public static IDictionary<string, T> ToDictionary<T>(object source)
        {
            var dictionary = new Dictionary<string, T>();
            foreach (PropertyDescriptor property in TypeDescriptor.GetProperties(source))
            {
                var value = property.GetValue(source);
                dictionary.Add(property.Name, value == null ? default(T) : (T)Convert.ChangeType(value, typeof(T)));
            }
            return dictionary;
        }
    }
}
