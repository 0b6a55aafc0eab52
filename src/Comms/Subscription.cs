/*
 * Groups the key list, rate and handler as public mutable fields, with no validation or set
 * values.
 */
using System;
using System.Collections.Generic;

namespace Comms
{
    class Subscription
    {
        public List<String> keys;

        /// <summary>
        /// An unset rate reads as STATIC, the enum's zero value.
        /// </summary>
        public Rate rate;
        public enum Rate
        {
            STATIC,
            SLOW,
            FAST
        }

        public EventHandler<NotificationEventArgs> handler;
    }
}
