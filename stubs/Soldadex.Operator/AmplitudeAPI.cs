// Stands in for the game's analytics client (Amplitude): sends nothing; counts the events and keeps the last one's name.
using System.Collections.Generic;
using System.Threading;

namespace Soldadex.Operator
{
    public class AmplitudeAPI
    {
        int eventCount;

        public int EventCount => eventCount;

        public string LastEventName { get; private set; }

        public void Event(string name, Dictionary<string, object> properties = null, object extra = null)
        {
            Interlocked.Increment(ref eventCount);
            LastEventName = name;
        }
    }
}
