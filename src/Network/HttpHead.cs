/*
 * Describes one outgoing HTTP request: verb, target URI, server address, extra headers, payload,
 * cookie flags, upload and save file paths and timeout settings, along with the status values that
 * response handlers report. TryCreateUri is the only path that sets IP, since its setter is
 * private, so assigning Uri directly leaves IP unchanged. Each instance gets its own GUID request
 * id when constructed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Net;

namespace VoipLiteUtilities.Models.Network
{
	public class HttpHead
	{
		public enum RequestStatus
		{
			Request_Created,
			Request_Runing,
			Request_Pending,
			Request_Failed,
			Request_Timeout,
			Request_Incomplete,
			Request_Complete,
			Request_Respose_Illage
		}

		public enum VerbTypes
		{
			VERB_TYPE_GET,
			VERB_TYPE_POST,
			VERB_TYPE_DELETE
		}

		/// <summary>
		/// Only these characters are escaped; spaces and non-ASCII characters pass through
		/// unchanged.
		/// </summary>
		static readonly string reservedCharacters = "!#$%&'()*+,/:;=?@[]";

		public HttpHead()
		{
			IsUpdateCookie = false;
			IsKeepCookie = false;
			IsUseTimeOut = true;
			TimeOut = 0;
			this.RequestID = Guid.NewGuid().ToString();
		}

		public VerbTypes VerbType { get; set; } = VerbTypes.VERB_TYPE_GET;
		public Uri Uri { get; set; }
		public IPAddress IP { get; private set; }
		public string Host
		{
			get
			{
				if (Uri != null) return Uri.Host;
				else return string.Empty;
			}
		}

		public List<Tuple<string, string>> AppendHeaders { get; set; }
		public string RequestID { get; private set; }
		public object PayLoad { get; set; }
		public bool IsKeepCookie { get; set; }
		public bool IsUpdateCookie { get; set; }
		public string SaveFilePath { get; set; }
		public string UploadFilePath { get; set; }
		public bool IsUseHttp2 { get; set; } = false;
		public bool IsUseTimeOut { get; set; } = true;
		public int TimeOut { get; set; } = 0;

		/// <summary>
		/// Accepts only absolute http or https URIs; on any failure Uri and IP keep their previous
		/// values.
		/// </summary>
		public bool TryCreateUri(string uri)
		{
			if (string.IsNullOrEmpty(uri))
			{
				return false;
			}
			else
			{
				bool ok = Uri.TryCreate(uri, UriKind.Absolute, out Uri cUri) && (cUri.Scheme == Uri.UriSchemeHttp || cUri.Scheme == Uri.UriSchemeHttps);
				if (ok)
				{
					Uri = cUri;
					// Runs a synchronous DNS lookup, so this call blocks until the lookup ends.
					SetIpAddress();
				}

				return ok;
			}
		}

		/// <summary>
		/// Replaces each reserved character with % and its two-digit hex code, e.g. "a&amp;b"
		/// becomes "a%26b"; null or empty input gives an empty string.
		/// </summary>
		public static string UrlEncode(string value)
		{
			if (string.IsNullOrEmpty(value))
				return string.Empty;

			var sb = new StringBuilder();
			foreach (char c in value)
			{
				if (reservedCharacters.Contains(c))
					sb.AppendFormat("%{0:X2}", (int)c);
				else
					sb.Append(c);
			}

			return sb.ToString();
		}

		private void SetIpAddress()
		{
			if (Uri != null)
			{
				try
				{
					var addresses = System.Net.Dns.GetHostAddresses(Uri.Host);
					// Keeps only the first resolved address; an empty result or a lookup error is
					// caught and logged, leaving IP at its previous value, null if never set.
					IP = addresses[0];
				}
				catch (Exception ex)
				{
					LogUtil.Logger.Write(LogUtil.LogLevel.ERROR, "Cannot set ip address from domain: " + ex.Message);
				}
			}
		}
	}
}
