/*
 * A set of keys with values, as sent to and read back from a clock. Set(key) asks for a key,
 * Set(key, value) gives one a value; after a Get each element holds what the clock answered.
 */
using System.Collections.Generic;

namespace KAV
{
    enum ReqStatus
    {
        ENOERR,
        ENOENT,
        EACCES,
        EIO,
        ECANCELED
    }

    class KavElement
    {
        public string Value;

        public KavElement(string value)
        {
            Value = value;
        }

        public bool Bool
        {
            get { return Value == "1" || string.Equals(Value, "true", System.StringComparison.OrdinalIgnoreCase); }
        }
    }

    class KavSet : Dictionary<string, KavElement>
    {
        public void Set(string key)
        {
            this[key] = new KavElement(null);
        }

        public void Set(string key, int value)
        {
            this[key] = new KavElement(value.ToString());
        }
    }
}
