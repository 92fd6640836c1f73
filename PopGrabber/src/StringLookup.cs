using System.Collections.Generic;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using System.Security.Cryptography;
using MailLibrary;
using Microsoft.Win32;
using Cyterex.Internet.PopGrabber;
using System.IO;

/// <summary>
/// Maps negative integer keys to strings; resolved strings are kept in a cache.
/// </summary>
internal static class StringLookup
{
    private static System.IO.BinaryReader reader; 
    private static byte[] buffer; 
    private static short counter;
    private static bool initialized; 
    private static byte[] data; 
    /// <summary>
    /// The initial capacity of 88 only presizes the cache and does not limit its size.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> cache = 
          new System.Collections.Generic.Dictionary<int, string>(88);
}
