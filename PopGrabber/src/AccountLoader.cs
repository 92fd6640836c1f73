using Cyterex.Internet.PopGrabber;
using System.Linq;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using System.Security.Cryptography;
using Microsoft.Win32;
using System.Configuration.Install;
using MailLibrary;

public sealed partial class AccountLoader
{
    public Cyterex.Internet.PopGrabber.GrabberAccounts Accounts;
    private string accountsPath;
    private string dataPath;

    /// <summary>
    /// Loads accounts at once, then logs their count, adding the threshold when it is non-zero.
    /// </summary>
    public AccountLoader(string dataPath, string accountsPath)
    {
        this.dataPath = dataPath;
        this.accountsPath = accountsPath;
        LoadAccounts();
        // A zero threshold picks the shorter message, which has no threshold value.
        if (CacheService.Threshold != 0)
        {
            EventLogSource log = CacheService.Log;
            string[] parts = new string[] {  
               StringLookup.Get(-1240124960) ,
               Accounts.Count.ToString() ,
               StringLookup.Get(-1240125025) ,
               CacheService.Threshold.ToString() , 
               StringLookup.Get(-1240125101)
            };
            log.WriteEntry(string.Concat(parts));
        }
        else
        {
            CacheService.Log.WriteEntry(StringLookup.Get(-1240124960) + Accounts.Count.ToString() + StringLookup.Get(-1240125119));
        }
    }
}
