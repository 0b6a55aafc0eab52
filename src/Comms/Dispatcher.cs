/*
 * Named by CommonForms.RequestCommsEventArgs and Comms.Subscription; nothing calls members.
 */
using System;

namespace Comms
{
    class Dispatcher
    {
    }

    class NotificationEventArgs : EventArgs
    {
    }
}
