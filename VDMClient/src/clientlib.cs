using System;
using System.Net;
using System.IO; 

namespace VDMClient
{
	/// <summary>
	/// Posts an XML body to the broker and returns the response text. The session cookie is kept in
	/// this instance and sent on every later call.
	/// </summary>
	public class XMLclient
	{
		// A variable that gets the progress message during the web connect process
		public string progress_msg;

		// A variable that gets the progress of the web connect process
		public int progress;

		// SSL assurance policy
		MyPolicy webPolicy;

		public string cookie;

		// Used to count the number of retries if failed
		private int fail;

		// A variable that sets the amount of time in milliseconds to wait until it stops trying to communicate with the server.
		public int web_timeout;

		public XMLclient()
		{
			progress = 0;
			progress_msg = "";

			webPolicy = new MyPolicy();
			// ServicePointManager.CertificatePolicy is process-wide, so each new XMLclient
			// replaces the policy for every web request in the process.
			ServicePointManager.CertificatePolicy = webPolicy;

			cookie = null;

			fail = 0;
			// Per-request timeout in milliseconds; 25000 is 25 seconds.
			web_timeout = 25000;
		}


		/// <summary>
		/// A function that normalize the string for a valid XML var.<br />
		/// Parameters:
		/// string XMLstring = an assumed XML string that need to be normalized.<br />
		/// Return: the normalized XML string.
		/// </summary> 
		private string NormalizeXML(string XMLstring)
		{
			string newXMLstring = XMLstring;
			
			// Every '&' not already followed by "amp;" gets "amp;" inserted after it, so "a&b"
			// becomes "a&amp;b" while "a&amp;b" is left unchanged.
			for(int i = 0; i < newXMLstring.Length; i++)
			{
				if(newXMLstring[i] == '&')
				{
					if(i + 4 >= newXMLstring.Length ||
						newXMLstring[i+1] != 'a' ||
						newXMLstring[i+2] != 'm' || 
						newXMLstring[i+3] != 'p' || 
						newXMLstring[i+4] != ';')
					{
						newXMLstring = newXMLstring.Insert(i + 1, "amp;");
						// Together with the loop step, this moves past the inserted "amp;" so it
						// is not scanned again.
						i = i + 4;
					}
				}
			}

			return newXMLstring;

		}

		public string resolve(string sURL, string XMLcode)
		{
			return resolve(sURL, null, XMLcode);
		}

		/// <summary>
		/// A function that resolves the web address.<br />
		/// Parameters:
		/// string sURL = the web address.<br />
		/// Return: 
		/// The string.
		/// </summary> 
		public string resolve(string sURL, string proxy, string XMLcode)
		{
			// Records the last step reached. It is shown in the exception raised after the third
			// failure.
			int iLine = 0; 
			string tmpString = String.Empty;
			HttpWebRequest objRequest = null;
			HttpWebResponse objResponse = null;

			Uri sUri = null;
			WebProxy objProxy = null;

			StreamReader sr = null;
			string webAddress;
			Stream writeStm = null;

			// The scheme is found whatever its case; the address itself is used as given.
			webAddress = sURL;

			try
			{
				iLine = 10;
				
				if(webAddress.ToLower().IndexOf("https://") > -1)
				{
					iLine = 11;
				}
				else if(webAddress.ToLower().IndexOf("http://") <= -1)
				{
					webAddress = "http://" + webAddress;
				}

				iLine = 20;

				progress = 10;
				progress_msg = "Connecting to " + webAddress;

				iLine = 30;

				sUri = new Uri(webAddress);

				iLine = 40;

				System.Threading.Thread.Sleep(40);

				objRequest = (HttpWebRequest)WebRequest.Create(sUri);

				iLine = 50;

				// add user agent so important web serve will let this application communicate
				objRequest.UserAgent = "HP T5540";

				iLine = 60;

				objRequest.KeepAlive = true;
				
				iLine = 70;

				if(cookie != null)
				{
					iLine = 71;
					objRequest.Headers.Add("Cookie", cookie);
				}
				
				objRequest.Timeout = web_timeout;

				iLine = 80;

				// With no proxy given, the request keeps its default proxy. The true flag bypasses
				// the proxy for local addresses.
				if(proxy != null && proxy != string.Empty && proxy.Length > 0)
				{
					iLine = 81;
					objProxy = new WebProxy(proxy, true);
					iLine = 82;
					objRequest.Proxy = objProxy;
				}

				iLine = 90;

				objRequest.Method = "POST";

				iLine = 100;

				objRequest.ContentType = "application/xml";
			
				iLine = 110;

				byte[] bytes = System.Text.Encoding.UTF8.GetBytes(XMLcode);

				iLine = 120;

				// ContentLength must be the UTF-8 byte count, not the character count; "é" is one
				// character but two bytes.
				objRequest.ContentLength = bytes.Length;

				iLine = 130;

				writeStm = objRequest.GetRequestStream();

				iLine = 140;

				progress = 30;

				iLine = 150;

				progress_msg = "Sending request to server";

				iLine = 160;
				
				int retries = 0;
				// If the stream is not writable, it is fetched again, up to four more times and 50
				// ms apart.
				while(writeStm == null || !writeStm.CanWrite)
				{
					writeStm = objRequest.GetRequestStream();
					if(retries >= 3) break;
					retries++;
					System.Threading.Thread.Sleep(50);
				}
				
				System.Threading.Thread.Sleep(100);
				writeStm.Write(bytes, 0, bytes.Length);

				iLine = 170;

				writeStm.Close();
				writeStm = null;

				iLine = 180;

				progress = 70;

				progress_msg = "Waiting response from server: "  + webAddress;

				iLine = 190;

				objResponse = (HttpWebResponse)objRequest.GetResponse();

				iLine = 200;
		
				// Each Set-Cookie value is appended with "; ", so the stored cookie grows with
				// every response that sets one.
				if(objResponse.Headers["Set-Cookie"] != null)
				{
					iLine = 201;
					if(cookie != null)
					{
						cookie += "; ";
					}
					iLine = 202;
					cookie += objResponse.Headers["Set-Cookie"];
				}

				iLine = 210;

				iLine = 211;

				progress = 80;

				progress_msg = "Reading response from server: " + webAddress;

				sr = new StreamReader(objResponse.GetResponseStream(), System.Text.Encoding.UTF8);

				iLine = 220;

				tmpString = sr.ReadToEnd();

				iLine = 230;

				objResponse.Close();
				objResponse = null;

				iLine = 240;

				sr.Close();

				sr = null;

				iLine = 250;

				progress = 100;
				
				bytes = null;

				// A success resets the shared failure count.
				fail = 0;
			}			
			catch(Exception e)
			{
				// Any exception is swallowed and counted; the retry is decided below. An HTTP error
				// status comes with a response, closed here to free its connection.
				if(e is WebException && ((WebException)e).Response != null)
					((WebException)e).Response.Close();
				fail++;
			}
			finally
			{
				sUri = null;
				objRequest = null;
				objProxy = null;
				webAddress = null;

				if(writeStm != null)
				{
					writeStm.Close();
					writeStm = null;
				}

				if(sr != null)
				{
					sr.Close();
					sr = null;
				}

				if(objResponse != null)
				{
					objResponse.Close();
					objResponse = null;
				}
				GC.Collect();
			}

			// Retries by calling itself. Because fail is a field, there are three attempts in all.
			// The third failure resets fail to 0 and throws with the last step number.
			if(fail > 0 && fail < 3)
			{
				tmpString = resolve(sURL, proxy, XMLcode);
			}
			else if(fail >= 3)
			{
				fail = 0;
				throw new Exception("Failed to resolve:\n\nNo response from server. Please try again.\r\nLine: " + iLine.ToString());
			}

			// Normalize string and return
			return NormalizeXML(tmpString);
		}

	}

	/// <summary>
	/// Accepts a server certificate only when the reported problem code is zero.
	/// </summary>
	public class MyPolicy : ICertificatePolicy
	{
		public MyPolicy() {}

		public bool CheckValidationResult(ServicePoint srvPoint,
			System.Security.Cryptography.X509Certificates.X509Certificate certificate, WebRequest request, int certificateProblem)
		{
			return certificateProblem == 0;
		}

	}
}
