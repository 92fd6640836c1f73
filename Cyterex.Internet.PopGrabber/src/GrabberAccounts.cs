using System;
using System.Collections;

namespace Cyterex.Internet.PopGrabber
{
	/// <summary>
	/// Represents a (E)GrabberAccount. Holds different informations like a pop3 and smtp server and
	/// user name, pass etc.
	/// </summary>
	[Serializable()]
	public class GrabberAccount
	{
		private string _popserver;
		private int _popport;
		private string _popusername;
		private string _poppassword;

		private string _smtpserver;
		private int _smtpport;
		private string _smtpemail;

		private bool _useapop;

		private bool _isactive;


		/// <summary>
		/// Class constructor for an new grabberaccount object. Because the defaults may change in
		/// future we set neccessary attributes here. POP3 and SMTP port are default ports, which will be
		/// probablby used by most mailservers.
		/// </summary>
		public GrabberAccount()
		{
			// 110 and 25 are the standard POP3 and SMTP ports, so a new account only needs a port
			// set when the server differs.
			_popport = 110;
			_smtpport = 25;
			// New accounts start active; APOP stays off because a bool field defaults to false.
			_isactive = true;
		}

		/// <summary>
		/// Gets the POP3 server hostname
		/// </summary>
		public string POPServer
		{
			get 
			{
				return _popserver;
			}
			set
			{
				_popserver = value;
			}
		}

		/// <summary>
		/// Gets the port number for the POP3 Server
		/// </summary>
		public int POPPort
		{
			get 
			{
				return _popport;
			}
			set 
			{
				_popport = value;
			}
		}

		/// <summary>
		/// Gets the username for the POP3 server.
		/// </summary>
		public string POPUsername
		{
			get 
			{
				return _popusername;
			}
			set 
			{
				_popusername = value;
			}
		}

		/// <summary>
		/// Gets the password for the POP3 server / username
		/// </summary>
		public string POPPassword
		{
			get 
			{
				return _poppassword;
			}
			set 
			{
				_poppassword = value;
			}
		}

		/// <summary>
		/// Gets a value indicating wether authentication shoult be done through APOP or
		/// plain POP3.
		/// </summary>
		public bool UseAPOP
		{
			get 
			{
				return _useapop;
			}
			set 
			{
				_useapop = value;
			}
		}

		/// <summary>
		/// Gets the SMTP server hostname
		/// </summary>
		public string SMTPServer
		{
			get 
			{
				return _smtpserver;
			}
			set 
			{
				_smtpserver = value;
			}
		}
		
		/// <summary>
		/// Gets the port number for the SMTP Server
		/// </summary>
		public int SMTPPort
		{
			get 
			{
				return _smtpport;
			}
			set 
			{
				_smtpport = value;
			}
		}

		/// <summary>
		/// Gets the email address for the SMTP server relaying.
		/// </summary>
		public string SMTPEmail
		{
			get 
			{
				return _smtpemail;
			}
			set 
			{
				_smtpemail = value;
			}
		}

		/// <summary>
		/// Gets a value indicating wether this account is active or not
		/// </summary>
		public bool IsActive
		{
			get 
			{
				return _isactive;
			}
			set 
			{
				_isactive = value;
			}
		}

		/// <summary>
		/// Overrides the toString function to return some more useful information for debugging.
		/// </summary>
		/// <returns>string</returns>
		public override string ToString()
		{
			return _popusername + ", POP Server " + POPServer + " on port " + POPPort;
		}
	}

	/// <summary>
	/// Represents an enumerator object for an GrabberAccounts collection
	/// for easier iteration over the collection
	/// </summary>
	public class GrabberAccountEnumerator : IEnumerator
	{
		private int nIndex;
		private GrabberAccounts oColl;

		/// <summary>
		/// The class constructor
		/// </summary>
		public GrabberAccountEnumerator(GrabberAccounts coll)
		{
			oColl = coll;
			// Starts one before the first element, because MoveNext increments before comparing;
			// with an empty collection the first MoveNext returns false at index 0.
			nIndex = -1;
		}

		/// <summary>
		/// Resets the enumerator. Called by Common Language Runtime (CLR)
		/// </summary>
		public void Reset()
		{
			// Must match the starting value set in the constructor so a reset enumerator walks the
			// collection again from the first account.
			nIndex = -1;
		}

		/// <summary>
		/// Moves the index to the next position
		/// </summary>
		/// <returns>Wether the move was sucessfull, which indicates that the end of the collection
		/// is reached if the return value is false.</returns>
		public bool MoveNext()
		{
			nIndex++;
			// Count is read on every call rather than cached in the constructor, so accounts added
			// or removed during iteration change where the walk stops instead of being detected.
			return(nIndex < oColl.Count);
		}

		/// <summary>
		/// Returns the current value at the enumerators position
		/// </summary>
		public GrabberAccount Current
		{
			get
			{
				// No range check here: reading Current before the first MoveNext (index -1) or
				// after it returned false makes the list indexer throw instead of returning a
				// default.
				return(oColl.Item(nIndex));
			}
		}

		/// <summary>
		/// Explicit implementation so a plain foreach over the collection binds to the typed
		/// Current above and gets a GrabberAccount without a cast, while IEnumerator callers still
		/// receive an object.
		/// </summary>
		object IEnumerator.Current
		{
			get
			{
				return(Current);
			}
		}
	}

	/// <summary>
	/// Represents a collection of grabberaccounts
	/// </summary>
	[Serializable()]
	public class GrabberAccounts : CollectionBase, IEnumerable
	{
		/// <summary>
		/// Class constructor. Class inherits from CollectionBase.
		/// </summary>
		public GrabberAccounts()
		{}

		/// <summary>
		/// Adds an new GrabberAccount to the collection
		/// </summary>
		/// <param name="newGrabberAccount">The GrabberAccount object to add.</param>
		public void Add(GrabberAccount newGrabberAccount)
		{
			this.List.Add(newGrabberAccount);
		}

		/// <summary>
		/// Removes an existing GrabberAccount by giving his index
		/// </summary>
		/// <param name="index">The index</param>
		public void Remove(int index)
		{

			// Check to see if there is a GrabberAccount at the supplied index.
			if (index > Count - 1 || index < 0)
			{
				throw(new Exception("Collection index out of bounds"));
			}
			else
			{
				// Reached only for 0 <= index <= Count - 1, so an empty collection always throws
				// above.
				this.List.RemoveAt(index);
			}
		}

		/// <summary>
		/// Returns an GrabberAccount by giving his index
		/// </summary>
		/// <param name="index">The index</param>
		public GrabberAccount Item(int index)
		{
			// Out-of-range indexes are not checked here and surface as the list's own exception,
			// unlike Remove, which throws its own.
			return((GrabberAccount)(this.List[index]));
		}

		/// <summary>
		/// Returns an enumerator object for the collection.
		/// </summary>
		public GrabberAccountEnumerator GetEnumerator()
		{
			return(new GrabberAccountEnumerator(this));
		}

		/// <summary>
		/// Explicit implementation keeps the public GetEnumerator typed, so foreach uses
		/// GrabberAccountEnumerator directly and non-generic callers still get an IEnumerator.
		/// </summary>
		IEnumerator IEnumerable.GetEnumerator()
		{
			return(this.GetEnumerator());
		}
	}
}
