using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using System.Security.Cryptography;
using MailLibrary;
using Microsoft.Win32;
using Cyterex.Internet.PopGrabber;

public sealed class EventLogSource
{
    private int level;

    /// <summary>
    /// Creating the event source can fail without admin rights; that failure is ignored so logging
    /// setup never stops the service.
    /// </summary>
    public EventLogSource()
    {
        if (!System.Diagnostics.EventLog.SourceExists(StringLookup.Get(-1240124714)))
        {
            try
            {
                System.Diagnostics.EventLog.CreateEventSource(StringLookup.Get(-1240124714), StringLookup.Get(-1240122513));
            }
            catch (System.Exception)
            { }
        }
        // Starts at level 3, matching the registry default for the log level.
        level = 3;
    }
}
