// Stands in for the game's analytics client (Amplitude): sends nothing; keeps each event's name and a copy of its properties
// as they were when the event was sent (callers reuse one dictionary), in order.
using System.Collections.Generic;

namespace Soldadex.Operator
{
    public class AmplitudeAPI
    {
        readonly List<KeyValuePair<string, Dictionary<string, object>>> events = new List<KeyValuePair<string, Dictionary<string, object>>>();

        public int EventCount
        {
            get
            {
                lock (events)
                {
                    return events.Count;
                }
            }
        }

        public string LastEventName
        {
            get
            {
                lock (events)
                {
                    return events.Count == 0 ? null : events[events.Count - 1].Key;
                }
            }
        }

        // The events so far (the Twitch handlers send from other threads).
        public List<KeyValuePair<string, Dictionary<string, object>>> Events
        {
            get
            {
                lock (events)
                {
                    return new List<KeyValuePair<string, Dictionary<string, object>>>(events);
                }
            }
        }

        public void Event(string name, Dictionary<string, object> properties = null, object extra = null)
        {
            var copy = properties == null ? new Dictionary<string, object>() : new Dictionary<string, object>(properties);
            lock (events)
            {
                events.Add(new KeyValuePair<string, Dictionary<string, object>>(name, copy));
            }
        }
    }
}
