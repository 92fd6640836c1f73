using System.IO;
using System.Net.Sockets;
using System.ServiceProcess;
using System.Timers;
using System.Security.Cryptography;
using MailLibrary;
using Microsoft.Win32;

public sealed class Journal
{
	private StreamWriter writer;        
	private string path;      
    private int option;  
    private int level;    
    private int count;     
    
	/// <summary>
	/// Only stores settings and resets the counter; no file is opened here.
	/// </summary>
	public Journal(string path, int option, int level)      
	{
		this.path = path;     
        this.option = option; 
        this.level = level;
        count = 0;
	}     
}
