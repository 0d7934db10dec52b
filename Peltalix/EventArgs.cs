using System;

namespace Peltalix
{
    /// <summary>
    /// Carries one value of any type with an event; it cannot change after construction.
    /// </summary>
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        // Return the arbitrary value object
        public T Value { get; private set; }
    }
}
