/*
 * Provides case-insensitive lookups over a Hashtable by copying its string keys, lowercased, into
 * a dictionary when the wrapper is created.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Nancy;

namespace Veltelix.Booking.AgentService
{
    public class HashtableWrapper
    {
        private readonly Hashtable _hashtable;
        private readonly Dictionary<string, object> _keys;

        public HashtableWrapper(Hashtable hashtable)
        {
            _hashtable = hashtable;

            // A snapshot: later changes to the Hashtable are not seen, keys that are not strings
            // are dropped, and two keys that differ only in case make ToDictionary throw.
            _keys = _hashtable.Keys.OfType<string>().ToDictionary(x => x.ToLower(), x => _hashtable[x]);
        }

        public Hashtable Hashtable
        {
            get { return _hashtable; }
        }

        public object Get(string key)
        {
            // A null key throws here.
            var keyToLower = key.ToLower();
            if (_keys.ContainsKey(keyToLower))
            {
                return _keys[keyToLower];
            }
            return null;
        }

        public string GetString(string key)
        {
            return (string) Get(key);
        }

        public int? GetInt(string key)
        {
            // The cast throws if the stored value is not an int; a missing key gives null.
            return (int?) Get(key);
        }
    }
}
