/*
 * Header store keyed without regard to letter case, so names that differ only in case share one
 * entry, and adding an existing name replaces its value. Missing names are handled three ways: Get
 * throws, GetString returns null, and GetInt returns false with -1.
 */
using System;
using System.Collections.Generic;
using Shared.Debug;

namespace Shared.Http.Header
{
    public class HttpHeaderDictionary
    {
        private readonly Dictionary<string, string> _headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public HttpHeaderDictionary()
        {
        }

        /// <summary>
        /// The source keys are already unique under the same comparer, so these Add calls cannot
        /// collide.
        /// </summary>
        public HttpHeaderDictionary(HttpHeaderDictionary dictionary)
        {
            foreach (var pair in dictionary.Headers)
            {
                _headers.Add(pair.Key, pair.Value);
            }
        }

        public Dictionary<string, string> Headers => _headers;

        public void Add(string name, string value)
        {
            // Removing first keeps Dictionary.Add from throwing on a duplicate, and the stored key
            // takes the new name's casing.
            if (_headers.TryGetValue(name, out _))
            {
                Log.Debug($"We already have a key for {name} overwriting...");
                _headers.Remove(name);
            }

            _headers.Add(name, value);
        }

        public void Add(string name, int value)
        {
            Add(name, value.ToString());
        }

        public bool Exists(string name)
        {
            return _headers.ContainsKey(name);
        }

        public string Get(string name)
        {
            return _headers[name];
        }

        public bool GetInt(string name, out int intValue)
        {
            if (!_headers.TryGetValue(name, out var value))
            {
                intValue = -1;
                return false;
            }

            // A value that is not an integer makes int.Parse throw instead of returning false.
            intValue = int.Parse(value);
            return true;
        }

        public string GetString(string name)
        {
            if (!_headers.TryGetValue(name, out var value))
                return null;
            return value;
        }
    }
}
