/*
 * Null-checked helpers for raising events. One wraps a plain value in EventArgs<T>; the other
 * passes the given args and reports whether a handler was attached.
 */
using System;

namespace Peltalix
{
    public static class EventExtensions
    {
        public static void Invoke<T>(this EventHandler<EventArgs<T>> handler, object sender, T value)
        {
            // Copying to a local means the null check and the call use the same delegate
            // reference.
            var eventHandler = handler;
            if (eventHandler != null)
            {
                eventHandler(sender, new EventArgs<T>(value));
            }
        }

        public static bool TryInvoke<T>(this EventHandler<T> handler, object sender, T args) where T : EventArgs
        {
            var eventHandler = handler;
            if (eventHandler != null)
            {
                eventHandler(sender, args);
                return true;
            }

            // False tells the caller that no handler is subscribed.
            return false;
        }
    }

}
