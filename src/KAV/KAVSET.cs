/*
 * Defines value limits for settings, whose min and max default to the full int range, and event
 * data carrying a changed key with its new element.
 */
using System;
using System.Collections.Generic;
using ObmeLix;

namespace KAV
{
    class KavConstraints
    {
        public int max = Int32.MaxValue;
        public int min = Int32.MinValue;
        public Dictionary<string, int> values;

        public KavConstraints()
        {

        }
    }

    class KavSetChangeEventArgs : EventArgs
    {
        public KavSetChangeEventArgs(string key, KavElement value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; set; }
        public KavElement Value { get; set; }
    }
}
