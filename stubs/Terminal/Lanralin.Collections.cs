// Stand-in for the host terminal: its string-keyed dictionary.
using System;
using System.Collections.Generic;

namespace Lanralin.Collections
{
    public class DS<T> : Dictionary<string, T>
    {
        public DS() { }

        public new void Remove(string key)
        {
            base.Remove(key);
        }
    }

}
