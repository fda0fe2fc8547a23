using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Alvotor.Utilities.Extensions;
using EltaTo.SNEBS.DNS;

namespace EltaTo.SNEBS
{
	/// <summary>
	/// One announcement: a URI, the sending peer's identity fields, an optional destination and an
	/// optional binary body, serialised as an HTTP-like text header.
	/// </summary>
	public class SNEBSMessage
	{
		#region Internal fields
		private string _uri;
		private SNEBSPeer _from;
		private string _destination = "";
		private byte[] _body;
		/// <summary>
		/// Set when the object is built, including by FromBytes, so it is the local receive time
		/// and not the sender's send time.
		/// </summary>
		private DateTime _created = DateTime.Now;
		#endregion

		#region Public properties
		/// <summary>
		/// The Created date and time for the message. This is created on instantiation of the class, and is read-only.
		/// </summary>
		public DateTime Created
		{
			get
			{
				return _created;
			}
		}

		/// <summary>
		/// The Created date and time for the message, returned as a string using the format SDFormat.
		/// </summary>
		public string CreatedAsString()
		{
			return _created.ToString(SNEBSConstants.SDFormat);
		}

		/// <summary>
		/// The URI for the message.
		/// </summary>
		public string URI
		{
			get
			{
				return _uri;
			}
			set
			{
				_uri = value;
			}
		}

		/// <summary>
		/// The requester, who made the message.
		/// </summary>
		public SNEBSPeer From
		{
			get
			{
				return _from;
			}
		}

		/// <summary>
		/// The peer that needs to read the message. If empty, it's a generic broadcast message.
		/// </summary>
		public string Destination
		{
			get
			{
				return _destination;
			}
			set
			{
				// Null is stored as an empty string so that serialisation always writes a
				// "Destination: " line. Empty means broadcast.
				if (value == null) _destination = "";
				else _destination = value.Trim();
			}
		}

		/// <summary>
		/// The body of the message; can be null.
		/// </summary>
		public byte[] Body
		{
			get
			{
				return _body;
			}
			set
			{
				_body = value;
			}
		}

		/// <summary>
		/// The body of the message as a string; can be null.
		/// </summary>
		public string BodyAsString
		{
			get
			{
				// A missing body reads as an empty string, not null, so callers can test Length
				// directly.
				if (_body == null) return "";
				else
				{
					// Code page 1251 is used throughout: header, body and parsing. Changing it in
					// one place would corrupt the names and values that the other places
					// round-trip.
					return Encoding.GetEncoding(1251).GetString(_body);
				}
			}
			set
			{
				// An empty string clears the body to null, which serialises as Content-Length 0.
				if (string.IsNullOrEmpty(value))
				{
					_body = null;
				}
				else
				{
					_body = Encoding.GetEncoding(1251).GetBytes(value);
				}
			}
		}
		#endregion
		#region Constructors
		static SNEBSMessage()
		{
			// Code page 1251 is served by .NET only once this provider is registered.
			Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
		}
		public SNEBSMessage(SNEBSPeer from)
		{
			_from = from;
		}
		public SNEBSMessage(string uri, SNEBSPeer from)
		{
			_from = from;
			URI = uri;
		}
		public SNEBSMessage(string uri, SNEBSPeer from, byte[] body, string destination = "")
		{
			_from = from;
			Destination = destination;
			URI = uri;
			Body = body;
		}
		public SNEBSMessage(string uri, SNEBSPeer from, string body, string destination = "")
		{
			_from = from;
			Destination = destination;
			URI = uri;
			BodyAsString = body;
		}
		public SNEBSMessage(SNEBSMessage message)
		{
			if (message == null) throw new ArgumentNullException("Message cannot be null.");
			_from = message.From;
			Destination = message.Destination;
			URI = message.URI;
			// The body array is shared with the source message, not cloned.
			Body = message.Body;
		}
		#endregion
		#region Public methods
		/// <summary>
		/// 
		/// Returns a string representation of this SNEBSMessage.
		/// 
		/// Example: {"TellMeSNEBSInfo" #119 (980b01c6/h62e7da))}
		/// 
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb = new StringBuilder ();
				
			sb.Append(URI);
			sb.Append(" #");
			// MsgSeqNo is -1 when the sender did not provide one.
			sb.Append(From.MsgSeqNo);
			sb.Append(" ");
				
			// The nice name is only shown when it differs from the software serial number, which
			// is what it is when the peer was never renamed.
			if (From.SwSerialNo != From.NiceName)
			{
				sb.Append("\"");
					sb.Append(From.NiceName);
					sb.Append("\" ");
			}
			
			sb.Append("(");
			sb.Append(From.SwSerialNo);
			if (From.SwSerialNo != From.HwSerialNo)
			{
				sb.Append("/");
					sb.Append(From.HwSerialNo);
			}
			sb.Append(" )");
			sb.Append(" [");
			sb.Append(From.SvcClass);
			sb.Append(".");
			sb.Append(From.SvcID);
			sb.Append(":");
			sb.Append(From.SvcPort);
			sb.Append("] ");
			// Protect from too large messages
			string s = BodyAsString;
			// Only the first 100 characters of the body are kept, so log lines stay short.
			if (s.Length > 100) s = s.Substring(0, 100);
			if (s.Length > 0)
			{
				sb.Append(" - ");
					sb.Append(s);
			}
			return sb.ToString ();
		}

		/// <summary>
		/// 
		/// Returns an array of byte fully representing this SNEBSMessage.
		/// 
		/// Example:
		/// 
		/// SNEBS Stats HTTP/1.1
		/// Destination:
		/// IPAddr: 
		/// MsgSeqNo: 66
		/// RunSince: 20120815-000531364
		/// SWSerialNo: 366b0a5c
		/// HWSerialNo: 83656115
		/// SvcClass: SNEBS
		/// SvcID: SNEBS Client
		/// SvcPort: 0
		/// Distance: -1
		/// About: 
		/// NiceName: 366b0a5c
		/// Connection: Close
		/// Content-Length: 0
		///
		/// </summary>
		public byte[] AsBytes()
		{
			StringBuilder sb = new StringBuilder ();
				
			// Header line layout is "SNEBS <uri> HTTP/1.1". FromBytes rejects anything else.
			sb.Append("SNEBS");
			sb.Append(" ");
				sb.Append(URI);
			sb.Append(" ");
				sb.Append("HTTP/1.1");
			sb.Append("\r\n");
				
			sb.Append("Destination: ");
				sb.Append(Destination);
				sb.Append("\r\n");

			sb.Append("IPAddr: ");
				sb.Append(From.IPAddress);
				sb.Append("\r\n");
				
			sb.Append("MsgSeqNo: ");
				sb.Append(From.MsgSeqNo);
				sb.Append("\r\n");
				
			sb.Append("RunSince: ");
				// Must match the ParseExact pattern in FromBytes. For example, 15 Aug 2012
				// 00:05:31.364 becomes "20120815-000531364".
				sb.Append(From.RunningSince.ToString("yyyyMMdd-HHmmssfff"));
				sb.Append("\r\n");
				
			sb.Append("SwSerialNo: ");
				sb.Append(From.SwSerialNo);
				sb.Append("\r\n");
				
			sb.Append("HwSerialNo: ");
				sb.Append(From.HwSerialNo);
				sb.Append("\r\n");
				
			sb.Append("SvcClass: ");
				sb.Append(From.SvcClass);
				sb.Append("\r\n");
				
			sb.Append("SvcID: ");
				sb.Append(From.SvcID);
				sb.Append("\r\n");
				
			sb.Append("SvcPort: ");
				sb.Append(From.SvcPort);
				sb.Append("\r\n");
				
			sb.Append("Distance: ");
				sb.Append(From.Distance);
				sb.Append("\r\n");
				
			sb.Append("About: ");
				sb.Append(From.AboutPath);
				sb.Append("\r\n");
				
			sb.Append("NiceName: ");
				sb.Append(From.NiceName);
				sb.Append("\r\n");
				
			// The header ends with CRLF CRLF. FromBytes uses that four-byte sequence to find where
			// the body starts.
			sb.Append("Connection: ");
				sb.Append("Close");
				sb.Append("\r\n");
				
			if (Body == null)
			{
				sb.Append("Content-Length: ");
					sb.Append("0");
					sb.Append("\r\n");
					sb.Append("\r\n");
			}
			else
			{
					sb.Append("Content-Length: ");
					// This is the body length in bytes, not characters, because the body is
					// appended raw after the encoded header.
					sb.Append(Body.Length);
					sb.Append("\r\n");
					sb.Append("\r\n");
			}

			// Header text is encoded as 1251 and then the raw body bytes are appended unchanged.
			byte[] h = Encoding.GetEncoding(1251).GetBytes(sb.ToString());
			byte[] d = null;
			
			if (Body == null)
			{
				d = new byte[h.Length];
					h.CopyTo(d, 0);
			}
			else
			{
				d = new byte[h.Length + Body.Length];
					h.CopyTo(d, 0);
					Body.CopyTo(d, h.Length);
			}
			return d;
		}

		/// <summary>
		/// 
		/// Returns a string fully representing this SNEBSMessage.
		/// 
		/// Example:
		/// 
		/// SNEBS Stats HTTP/1.1
		/// Destination:
		/// IPAddr:
		/// MsgSeqNo: 67
		/// RunSince: 20120815-000531364
		/// SWSerialNo: 366b0a5c
		/// HWSerialNo: 83656115
		/// SvcClass: SNEBS
		/// SvcID: SNEBS Client
		/// SvcPort: 0
		/// Distance: -1
		/// About:
		/// NiceName: 366b0a5c
		/// Connection: Close
		/// Content-Length: 0
		///
		/// </summary>
		public string AsString()
		{
			// A binary body that is not valid 1251 text will not survive this conversion.
			return Encoding.GetEncoding(1251).GetString (AsBytes ());
		}

		/// <summary>
		/// 
		/// Instantiate a new SNEBSMessage from its byte representation.
		/// 
		/// Example:
		/// 
		/// SNEBS Stats HTTP/1.1
		/// Destination:
		/// IPAddr: 
		/// MsgSeqNo: 67
		/// RunSince: 20120815-000531364
		/// SWSerialNo: 366b0a5c
		/// HWSerialNo: 83656115
		/// SvcClass: SNEBS
		/// SvcID: SNEBS Client
		/// SvcPort: 0
		/// Distance: -1
		/// About:
		/// NiceName: 366b0a5c
		/// Connection: Close
		/// Content-Length: 0
		///
		/// </summary>
		public static SNEBSMessage FromBytes(byte[] data)
		{
			if (data == null) throw new ArgumentNullException("bytes");
			// Fewer than four bytes cannot hold the CR LF CR LF terminator.
			if (data.Length < 4) throw new ArgumentException("Not enough data");
			
			int p = -1;
			
			// Get the first empty line (that signals the end of the header)
			for (int i = 3; (i < data.Length) && (p < 0); i++)
			{
					// p ends up as the index of the final LF. The body starts at p + 1, and the
					// header text is bytes 0 to p - 1.
					if ((data[i - 3] == 13) && (data[i - 2] == 10) && (data[i - 1] == 13) && (data[i] == 10))
					{
						p = i;
					}
			}
				
			// If there is no empty line, the header isn't valid
			if (p < 0)
			{
					throw new Exception("Header not found");
			}
			
			// Extract what's after the sequence, if it's not empty
			byte[] body = new byte[data.Length - p - 1];
				
			// With no bytes after the terminator, the body is an empty array, not null.
			Array.Copy (data, p + 1, body, 0, body.Length);

			// Trim out the rest
			string[] lines = Regex.Split (Encoding.GetEncoding(1251).GetString (data, 0, p), "\r");
				
			if (lines.Length < 1)
			{
					throw new Exception("Header invalid (missing)");
			}
			
			// Extract the command
			string line = lines[0].Trim();
			int pos1 = line.IndexOf(" ");

			if (pos1 < 0)
			{
					throw new Exception("Header invalid (missing command)");
			}
			
			// The command word is compared case-insensitively, so "snebs" is accepted.
			if (line.SafeSubstring(0, pos1, "").Trim().ToUpper() != "SNEBS")
			{
					throw new Exception("Header invalid (invalid command)");
			}

			// Extract the format
			int pos2 = line.LastIndexOf(" ");

			if (pos2 < 0)
			{
					throw new Exception("Header invalid (missing format)");
			}
			
			if (line.SafeSubstring(pos2 + 1, "").Trim().ToUpper() != "HTTP/1.1")
			{
					throw new Exception("Header invalid (invalid format)");
			}
			
			// Extract the URI
			string uri = line.SafeSubstring(pos1 + 1, pos2 - pos1 - 1, "").Trim();
				
			// Extract the rest of header
			SNEBSPeer rec = new SNEBSPeer();
			string destination = "";
			for (int i = 1; i < lines.Length; i++)
			{
					// A line is split at its first colon only, so a value may itself contain colons.
					// Lines without a colon are ignored.
					string[] elements = lines[i].Trim().Split(new char[] { ':' }, 2);

					if (elements.Length == 2)
					{
						string tag = elements[0].Trim().ToUpperInvariant();
						string value = elements[1].Trim();
						
						switch (tag)
						{
							// IPAddr is not copied: the receiver sets the peer's IP address from the
							// datagram.
							case "DESTINATION":
								destination = value;
								break;
							case "MSGSEQNO":
								try
								{
									// Numeric fields that fail to parse keep their defaults.
									// MsgSeqNo stays -1, for example, instead of rejecting the
									// message.
									rec.MsgSeqNo = Int32.Parse(value);
									}
									catch
									{
									}
									break;
							case "SWSERIALNO":
								rec.SwSerialNo = value;
								break;
							case "HWSERIALNO":
								rec.HwSerialNo = value;
								break;
							case "SVCCLASS":
								rec.SvcClass = value;
								break;
							case "SVCID":
								rec.SvcID = value;
								break;
							case "SVCPORT":
								try
								{
									rec.SvcPort = Int32.Parse(value);
									}
									catch
									{
									}
									break;
							case "DISTANCE":
								try
								{
									rec.Distance = Int32.Parse(value);
									}
									catch
									{
									}
									break;
							case "ABOUT":
								rec.AboutPath = value;
								break;
							case "NICENAME":
								rec.NiceName = value;
								break;
							case "RUNSINCE":
								try
								{
									// Uses the current culture with a fixed pattern. On failure
									// RunningSince stays DateTime.MinValue.
									rec.RunningSince = DateTime.ParseExact(value, "yyyyMMdd-HHmmssfff", null);
									}
									catch
									{
									}
									break;
							case "CONTENT-LENGTH":
								try
								{
									if (Int32.Parse(value) != body.Length) throw new Exception("Header invalid (bad content length)");
									}
									catch (FormatException)
									{
									}
									break;
						}
					}
			}
			// Done
			
			return new SNEBSMessage(uri, rec, body, destination);
		}

		/// <summary>
		/// 
		/// Instantiate a new SNEBSMessage from its string representation.
		/// 
		/// Example:
		/// 
		/// SNEBS Stats HTTP/1.1
		/// Destination:
		/// IPAddr:
		/// MsgSeqNo: 67
		/// RunSince: 20120815-000531364
		/// SWSerialNo: 366b0a5c
		/// HWSerialNo: 83656115
		/// SvcClass: SNEBS
		/// SvcID: SNEBS Client
		/// SvcPort: 0
		/// Distance: -1
		/// About:
		/// NiceName: 366b0a5c
		/// Connection: Close
		/// Content-Length: 0
		///
		/// </summary>
		public static SNEBSMessage FromString(string data)
		{
			// The whole string, body included, is encoded as 1251 before parsing.
			return FromBytes(Encoding.GetEncoding(1251).GetBytes(data));
		}
		#endregion
	}
}
