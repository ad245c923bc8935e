// Stand-in for the connection broker, the server that VDMclient logs in to. It answers the
// client's XML over HTTP on 127.0.0.1 from a plain data file of users and desktops
// (broker-data.txt beside it describes its lines), keeping one session per cookie.
// Usage: mono Broker.exe PORT [DATAFILE]
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Broker
{
	class Session
	{
		public bool disclaimerAccepted;
		public string user;          // logged-in user, null until the password is accepted
		public string domain;
		public string expiredUser;   // user whose expired password is being changed
	}

	class BrokerData
	{
		public string disclaimer;
		public string screen = "windows-password";
		public ArrayList domains = new ArrayList();
		public Hashtable passwords = new Hashtable();
		public Hashtable expired = new Hashtable();
		public ArrayList desktops = new ArrayList();   // string[] { id, name, user, address, port }

		public BrokerData(string path)
		{
			foreach (string line in File.ReadAllLines(path))
			{
				if (line.StartsWith("#") || line.IndexOf('=') < 0)
					continue;
				string key = line.Substring(0, line.IndexOf('='));
				string value = line.Substring(line.IndexOf('=') + 1);
				string[] parts = value.Split(';');
				if (key == "disclaimer")
					disclaimer = value;
				else if (key == "screen")
					screen = value;
				else if (key == "domain")
					domains.Add(value);
				else if (key == "user")
				{
					passwords[parts[0]] = parts[1];
					if (parts.Length > 2 && parts[2] == "expired")
						expired[parts[0]] = true;
				}
				else if (key == "desktop")
					desktops.Add(parts);
			}
		}
	}

	class Broker
	{
		const string COOKIE_NAME = "VDMSESSION";
		static BrokerData data;
		static Hashtable sessions = new Hashtable();

		static void Main(string[] args)
		{
			string dataPath = args.Length > 1 ? args[1] :
				Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "broker-data.txt");
			data = new BrokerData(dataPath);
			HttpListener listener = new HttpListener();
			listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
			listener.Start();
			Console.WriteLine("Broker listening on http://127.0.0.1:" + args[0] + "/broker/xml");
			while (true)
			{
				HttpListenerContext context = listener.GetContext();
				try
				{
					Serve(context);
				}
				catch (Exception e)
				{
					Console.Error.WriteLine("Broker: " + e.Message);
					context.Response.StatusCode = 400;
					context.Response.Close();
				}
			}
		}

		static void Serve(HttpListenerContext context)
		{
			string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
			Session session = FindSession(context.Request.Headers["Cookie"]);
			if (session == null)
			{
				string id = Guid.NewGuid().ToString("N");
				session = new Session();
				sessions[id] = session;
				context.Response.Headers.Add("Set-Cookie", COOKIE_NAME + "=" + id + "; Path=/broker");
			}

			XmlDocument request = new XmlDocument();
			request.LoadXml(body);
			StringWriter text = new StringWriter();
			XmlTextWriter w = new XmlTextWriter(text);
			w.WriteStartDocument();
			w.WriteStartElement("broker");
			w.WriteAttributeString("version", request.DocumentElement.GetAttribute("version"));
			foreach (XmlNode op in request.DocumentElement.ChildNodes)
			{
				if (op.NodeType != XmlNodeType.Element)
					continue;
				Console.WriteLine("Broker: " + op.Name);
				if (op.Name == "get-configuration")
				{
					w.WriteStartElement("configuration");
					w.WriteElementString("result", "partial");
					WriteFirstScreen(w, session);
					w.WriteEndElement();
				}
				else if (op.Name == "do-submit-authentication")
					SubmitAuthentication(w, session, op);
				else if (op.Name == "get-tunnel-connection")
					WriteAuthenticatedResult(w, session, "tunnel-connection");
				else if (op.Name == "get-desktops")
				{
					if (WriteAuthenticatedResult(w, session, "desktops"))
					{
						foreach (string[] desktop in data.desktops)
						{
							if (desktop[2] != session.user)
								continue;
							// Every desktop of the user is reported as an individual desktop in
							// the ready state with an empty session id, whatever the data file
							// says about it; a real broker reports each desktop's own type, state
							// and any session on it.
							w.WriteStartElement("desktop");
							w.WriteElementString("id", desktop[0]);
							w.WriteElementString("name", desktop[1]);
							w.WriteElementString("type", "individual");
							w.WriteElementString("state", "ready");
							w.WriteElementString("session-id", "");
							w.WriteEndElement();
						}
						w.WriteEndElement();
					}
				}
				else if (op.Name == "get-desktop-connection")
					DesktopConnection(w, session, Value(op, "desktop-id"));
				else
					WriteError(w, op.Name, "UNKNOWN_REQUEST", "This broker does not handle " + op.Name);
			}
			w.WriteEndElement();
			w.WriteEndDocument();
			w.Close();

			byte[] bytes = Encoding.UTF8.GetBytes(text.ToString());
			context.Response.ContentType = "text/xml; charset=utf-8";
			context.Response.ContentLength64 = bytes.Length;
			context.Response.OutputStream.Write(bytes, 0, bytes.Length);
			context.Response.Close();
		}

		static Session FindSession(string cookieHeader)
		{
			if (cookieHeader == null)
				return null;
			foreach (string cookie in cookieHeader.Split(';'))
			{
				string pair = cookie.Trim();
				if (pair.StartsWith(COOKIE_NAME + "=") && sessions.ContainsKey(pair.Substring(COOKIE_NAME.Length + 1)))
					return (Session)sessions[pair.Substring(COOKIE_NAME.Length + 1)];
			}
			return null;
		}

		// The text of the first element called name under node, or "" when there is none.
		static string Value(XmlNode node, string name)
		{
			XmlNodeList found = ((XmlElement)node).GetElementsByTagName(name);
			return found.Count > 0 ? found[0].InnerText : "";
		}

		// The first value of the screen's param called name.
		static string Param(XmlNode op, string name)
		{
			foreach (XmlElement param in ((XmlElement)op).GetElementsByTagName("param"))
			{
				if (Value(param, "name") == name)
					return Value(param, "value");
			}
			return "";
		}

		static void SubmitAuthentication(XmlTextWriter w, Session session, XmlNode op)
		{
			string screen = Value(op, "name");
			w.WriteStartElement("submit-authentication");
			if (screen == "disclaimer" && Param(op, "accept") == "true")
			{
				session.disclaimerAccepted = true;
				w.WriteElementString("result", "partial");
				WriteFirstScreen(w, session);
			}
			else if (screen == "windows-password")
			{
				string user = Param(op, "username");
				if ((string)data.passwords[user] != Param(op, "password"))
				{
					w.WriteElementString("result", "partial");
					WriteScreen(w, "windows-password", data.domains, "Unknown user name or bad password.");
				}
				else if (data.expired.ContainsKey(user))
				{
					session.expiredUser = user;
					w.WriteElementString("result", "partial");
					WriteScreen(w, "windows-password-expired", null, null);
				}
				else
				{
					session.user = user;
					session.domain = Param(op, "domain");
					w.WriteElementString("result", "ok");
				}
			}
			else if (screen == "windows-password-expired" && session.expiredUser != null)
			{
				string user = session.expiredUser;
				if ((string)data.passwords[user] != Param(op, "oldPassword"))
				{
					w.WriteElementString("result", "partial");
					WriteScreen(w, screen, null, "The old password is not correct.");
				}
				else if (Param(op, "newPassword1") != Param(op, "newPassword2"))
				{
					w.WriteElementString("result", "partial");
					WriteScreen(w, screen, null, "The new passwords do not match.");
				}
				else
				{
					data.passwords[user] = Param(op, "newPassword1");
					data.expired.Remove(user);
					session.expiredUser = null;
					w.WriteElementString("result", "ok");
				}
			}
			else
			{
				w.WriteElementString("result", "error");
				w.WriteElementString("error-code", "AUTHENTICATION_FAILED");
				w.WriteElementString("error-message", "Unexpected authentication screen " + screen);
			}
			w.WriteEndElement();
		}

		static void DesktopConnection(XmlTextWriter w, Session session, string desktopId)
		{
			string[] found = null;
			foreach (string[] desktop in data.desktops)
			{
				if (desktop[0] == desktopId && desktop[2] == session.user)
					found = desktop;
			}
			if (session.user != null && found == null)
			{
				WriteError(w, "desktop-connection", "DESKTOP_NOT_FOUND", "No desktop " + desktopId + " for this user");
				return;
			}
			if (!WriteAuthenticatedResult(w, session, "desktop-connection"))
				return;
			w.WriteElementString("address", found[3]);
			w.WriteElementString("port", found[4]);
			// The protocol is always RDP and USB is always off here, with no setting in the data
			// file to change them; a real broker takes these from the desktop's configuration.
			w.WriteElementString("protocol", "RDP");
			w.WriteElementString("user-name", session.user);
			w.WriteElementString("password", (string)data.passwords[session.user]);
			w.WriteElementString("domain-name", session.domain);
			w.WriteElementString("enable-usb", "false");
			w.WriteEndElement();
		}

		// Opens element and writes result ok for a logged-in session (the caller closes it),
		// or writes the whole element with the NOT_AUTHENTICATED error and returns false.
		static bool WriteAuthenticatedResult(XmlTextWriter w, Session session, string element)
		{
			if (session.user == null)
			{
				WriteError(w, element, "NOT_AUTHENTICATED", "not authenticated");
				return false;
			}
			w.WriteStartElement(element);
			w.WriteElementString("result", "ok");
			return true;
		}

		static void WriteError(XmlTextWriter w, string element, string code, string message)
		{
			w.WriteStartElement(element);
			w.WriteElementString("result", "error");
			w.WriteElementString("error-code", code);
			w.WriteElementString("error-message", message);
			w.WriteEndElement();
		}

		static void WriteFirstScreen(XmlTextWriter w, Session session)
		{
			if (data.disclaimer != null && !session.disclaimerAccepted)
			{
				ArrayList text = new ArrayList();
				text.Add(data.disclaimer);
				WriteScreen(w, "disclaimer", text, null, "text");
			}
			else if (data.screen == "securid-passcode")
				WriteScreen(w, "securid-passcode", new ArrayList(), null, "username");
			else
				WriteScreen(w, "windows-password", data.domains, null);
		}

		static void WriteScreen(XmlTextWriter w, string name, ArrayList values, string error)
		{
			WriteScreen(w, name, values, error, "domain");
		}

		// authentication>screen with its name, a param called paramName holding values (none when
		// values is null) and a param called error.
		static void WriteScreen(XmlTextWriter w, string name, ArrayList values, string error, string paramName)
		{
			w.WriteStartElement("authentication");
			w.WriteStartElement("screen");
			w.WriteElementString("name", name);
			w.WriteStartElement("params");
			if (values != null)
				WriteParam(w, paramName, values);
			if (error != null)
			{
				ArrayList errors = new ArrayList();
				errors.Add(error);
				WriteParam(w, "error", errors);
			}
			w.WriteEndElement();
			w.WriteEndElement();
			w.WriteEndElement();
		}

		static void WriteParam(XmlTextWriter w, string name, ArrayList values)
		{
			w.WriteStartElement("param");
			w.WriteElementString("name", name);
			w.WriteStartElement("values");
			foreach (string value in values)
				w.WriteElementString("value", value);
			w.WriteEndElement();
			w.WriteEndElement();
		}
	}
}
