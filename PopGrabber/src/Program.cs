using System;
using Cyterex.Internet.PopGrabber;
using System.Data;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using System.ComponentModel;
using System.Configuration.Install;
using System.Security.Cryptography;
using MailLibrary;
using Microsoft.Win32;

public sealed partial class CacheService : System.ServiceProcess.ServiceBase
{
    public static EventLogSource Log;
    public static Journal CurrentJournal;
    public static AccountLoader Accounts;
    public static RunMode Mode = RunMode.INVALID;
    public static System.Timers.Timer PollTimer;
    public static int PollCount;
    public static int Threshold;
    public static bool StopRequested;
    public static string ProfileName = string.Empty;
    private string dataPath;  
    private System.ComponentModel.Container components = null;

    public CacheService()
    {
        InitializeComponent();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && components != null)  
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Settings are read in one guarded block; any failure logs the message and returns before
    /// accounts load and the poll timer starts, so the service stays idle.
    /// </summary>
    protected override void OnStart(string[] args)  
    {
        RegistryKey key;
        string accountsPath;
        try
        {
            key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(StringLookup.Get(-1240124729));  
            // Missing values fall back to defaults: journal option 0, log level 3, threshold 0.
            int journalOption = Convert.ToInt32(key.GetValue(StringLookup.Get(-1240124694), 0)); 
            int logLevel = Convert.ToInt32(key.GetValue(StringLookup.Get(-1240124776), 3));
            accountsPath = key.GetValue(StringLookup.Get(-1240124786), StringLookup.Get(-1240124737)).ToString();
            Threshold = Convert.ToInt32(key.GetValue(StringLookup.Get(-1240124839), 0));
            // This value has no default, so a missing entry throws and ends startup through the
            // catch block.
            dataPath = key.GetValue(StringLookup.Get(-1240124856)).ToString();  
            string modeText = key.GetValue(StringLookup.Get(-1240124830), StringLookup.Get(-1240124898)).ToString();
            // Any unrecognised mode text leaves the mode as INVALID rather than failing startup.
            if (modeText == StringLookup.Get(-1240124918))
            {
                Mode = RunMode.MYSQL;
            }
            else if (modeText == StringLookup.Get(-1240124871))
            {
                Mode = RunMode.NONE;
            }
            else if (modeText == StringLookup.Get(-1240124462))
            {
                Mode = RunMode.CMD;
            }
            else
            {
                Mode = RunMode.INVALID;
            }
            ProfileName = key.GetValue(StringLookup.Get(-1240124470), string.Empty).ToString();
            CurrentJournal = new Journal(dataPath, journalOption, logLevel);
            Log.WriteEntry(StringLookup.Get(-1240124446) + logLevel.ToString());  
            // The level is written to the event log before it is applied, so this entry always
            // appears.
            Log.SetLevel(logLevel);
        }
        catch (System.Exception ex) 
        {
            Log.WriteError(StringLookup.Get(-1240124521) + ex.Message); 
            return;
        }
        // The loader reads accounts in its constructor and logs the count, so it must follow the
        // threshold read above.
        Accounts = new AccountLoader(dataPath, accountsPath); 
        CurrentJournal.Write(StringLookup.Get(-1240124547), 0);  
        PollCount = 0;
        PollTimer.Start(); 
    }

    protected override void OnStop()
    {
        Log.WriteEntry(StringLookup.Get(-1240124670));
        if (CurrentJournal != null) CurrentJournal.Close();
    }

    protected override void OnCustomCommand(int command)
    {
        switch (command)
        {
            case 128:
                // Command 128 only sets the flag; the timer keeps running and the flag is read
                // elsewhere.
                StopRequested = true;
                if (CurrentJournal != null) CurrentJournal.Write(StringLookup.Get(-1240124631), 3);
                break;

            case 129:
                // Command 129 is ignored unless the timer is running, so an immediate poll cannot
                // start before startup finishes.
                if (PollTimer.Enabled)
                {
                    PollTimer.Stop();
                    // The counter is set to -1 before the handler is called directly, with null
                    // sender and arguments.
                    PollCount = -1;
                    OnPollTimerElapsed(null, null);
                }
                break;

            default:
                break;
        }
    }
}
