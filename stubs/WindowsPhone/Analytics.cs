// Stand-in for the analytics SDKs: mtiks (com.mtiks.winmobile) and Localytics (LocalyticsSession). They only record.
using System.Collections.Generic;
using System.Reflection;

namespace com.mtiks.winmobile
{
    public sealed class mtiks
    {
        public static mtiks Instance { get; } = new mtiks();

        public bool IsStarted { get; private set; }

        // Names of the events posted
        public List<string> Events { get; } = new List<string>();

        public void Start(string appKey, Assembly assembly)
        {
            IsStarted = true;
        }

        public void Stop()
        {
            IsStarted = false;
        }

        public void postEventAttributes(string name, Dictionary<string, string> attributes)
        {
            Events.Add(name);
        }
    }
}

public class LocalyticsSession
{
    // Names of the events tagged, by any session
    public static List<string> Events { get; } = new List<string>();

    public LocalyticsSession(string appKey)
    {
        AppKey = appKey;
    }

    public string AppKey { get; }

    public bool IsOpen { get; private set; }

    public int Uploads { get; private set; }

    public void open()
    {
        IsOpen = true;
    }

    public void close()
    {
        IsOpen = false;
    }

    /// <summary>
    /// Only counts the call here, whereas the Localytics SDK's upload sends the session's recorded
    /// data to the Localytics servers.
    /// </summary>
    public void upload()
    {
        Uploads++;
    }

    public void tagEvent(string name, Dictionary<string, string> attributes = null)
    {
        Events.Add(name);
    }
}
