/*
 * Carries a request for the monitor thread, made of a kind and, once handled, a result. Setting
 * Result pulses the optional locker object, which wakes one thread waiting on that locker, so a
 * caller can block until the answer is stored. Stop hands out one shared, lazily created stop
 * event.
 */
namespace GARDELIX.Tokens
{
    public class Event
    {
        private object result;
        static private Event stopEvent = null;

        private EventType type;
        private readonly object locker;

        public Event(EventType type)
        {
            this.type = type;
        }

        public Event(EventType type, object locker) : this(type)
        {
            this.locker = locker;
        }

        public object Result
        {
            get { return result; }
            set
            {
                result = value;
                if (locker != null)
                {
                    lock (locker)
                    {
                        System.Threading.Monitor.Pulse(locker);
                    }
                }
            }
        }

        public EventType Kind { get { return type; } }
        public static Event Stop 
        { 
            get 
            {
                if (Event.stopEvent == null)
                {
                    Event.stopEvent = new Event(EventType.EVENT_STOP);
                }
                return Event.stopEvent;
            }
        }
    }
}
