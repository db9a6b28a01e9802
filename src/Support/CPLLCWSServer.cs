/*
 * Runs the server side of WebSocket connections over a transport the caller owns. The driver
 * reports a new socket through accepted, passes incoming bytes to received and reports socket loss
 * through closed. The server writes through the send delegate it was given and calls drop to end
 * the socket. Each connection's bytes go through pumpHandshake until the HTTP upgrade is answered,
 * then through pumpFrame, which rebuilds messages for onMessage or onBytes. A dictionary guarded
 * by _sync maps IDs to WSConn records, and a timer started by the first connection pings idle
 * connections and tears down silent or stalled ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using SystemMath = System.Math;

namespace SOLNOTEC.Support {
	public class CPLLCWSServer : IDisposable {
		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;
		/// <summary>
		/// Called with (connection ID, requested path, request headers) before the
		/// handshake is accepted. Return 101 to accept; any other value is the
		/// HTTP status of the rejection.
		/// </summary>
		public Func<string, string, Dictionary<string, string>, int> onUpgrade = null;
		/// <summary>
		/// Called once the handshake reply has been written, with (connection ID, request path,
		/// chosen sub-protocol, empty when none matched); exceptions it throws go to onException
		/// and are otherwise ignored.
		/// </summary>
		public Action<string, string, string> onOpened = null;
		public Action<string, string> onMessage = null;
		public Action<string, byte[]> onBytes = null;
		/// <summary>
		/// Called at most once for each connection that reached the open state; connections
		/// rejected during the handshake never trigger it.
		/// </summary>
		public Action<string, string> onClosed = null;
		readonly List<string> subProtocols = new List<string>();

		/// <summary>
		/// Zero or less turns keep-alive off; _silenceCheck reads it on every run, but the timer's
		/// period is fixed when the timer is created.
		/// </summary>
		int silentSeconds = 0;
		SOLNOTECTimer _timer = null;

		const int OPCODE_CONTINUATION = 0;
		const int OPCODE_TEXT         = 1;
		const int OPCODE_BINARY       = 2;
		const int OPCODE_CLOSE        = 8;
		const int OPCODE_PING         = 9;
		const int OPCODE_PONG         = 10;

		const string HEADER_KEY        = "Sec-WebSocket-Key";
		const string HEADER_UPGRADE    = "Upgrade";
		const string HEADER_CONNECTION = "Connection";
		const string HEADER_ACCEPT     = "Sec-WebSocket-Accept";
		const string HEADER_PROTOCOL   = "Sec-WebSocket-Protocol";
		const string HEADER_AUTH_OUT   = "WWW-Authenticate";
		const string VALUE_WEBSOCKET   = "websocket";
		const string VALUE_UPGRADE     = "Upgrade";
		const string VALUE_REALM       = "WebSocket";
		const string WS_GUID           = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		// --------------------------------------------------------------------
		// Configuration
		// --------------------------------------------------------------------

		/// <summary>
		/// Sub-protocols this server will accept. The first one in the client's
		/// list that matches one of these is chosen, and the chosen one is
		/// reported in onOpened.
		/// </summary>
		public List<string> SubProtocols {
			get { return subProtocols; }
		}

		/// <summary>
		/// If the connection is silent for a third of this (at least five
		/// seconds), a ping is sent. If it is silent for this long, it is closed.
		/// </summary>
		public int SilentSeconds {
			get { return silentSeconds; }
			set { silentSeconds = value; }
		}

		/// <summary>
		/// Caps each frame's payload in pumpFrame as well as the total of a fragmented message.
		/// </summary>
		int maxMessage = 1024 * 1024;
		/// <summary>Largest message accepted from a client. Larger closes the connection.</summary>
		public int MaxMessage {
			get { return maxMessage; }
			set { maxMessage = value; }
		}

		/// <summary>The IDs of connections that have finished their handshake.</summary>
		public List<string> connections {
			get {
				// Builds a new list under _sync on every call; connections still in their
				// handshake are left out.
				List<string> result = new List<string>();
				lock (_sync) {
					foreach (WSConn client in clients.Values) {
						if (client.open) result.Add(client.id);
					}
				}
				return result;
			}
		}

		volatile bool disposed = false;
		readonly object _sync = new object();
		/// <summary>
		/// One WSConn per caller-supplied ID, including connections still in their handshake; every
		/// access takes _sync.
		/// </summary>
		readonly Dictionary<string, WSConn> clients = new Dictionary<string, WSConn>();

		// --------------------------------------------------------------------
		// Driver facing API
		// --------------------------------------------------------------------

		public void accepted(string id, Func<byte[], bool> send, Action drop) {
			onConsole?.Invoke("WS | accepted " + id);
			// A null or empty ID or a missing send delegate is ignored without a message; drop may
			// be null.
			if (disposed || string.IsNullOrEmpty(id) || send == null) return;

			WSConn replaced;
			WSConn conn = new WSConn { id = id, send = send, drop = drop };

			lock (_sync) {
				// A second registration under the same ID replaces the old record, which is closed
				// below, outside the lock, through close rather than teardown, so its drop is not
				// invoked.
				clients.TryGetValue(id, out replaced);
				clients[id] = conn;
				// The replaced socket's loss is still to be reported under this ID.
				if (replaced != null) conn.staleLosses = replaced.staleLosses + 1;

				// Created once, by the first connection accepted while SilentSeconds is positive,
				// with the same Max(5, SilentSeconds / 3) figure that _silenceCheck uses as the
				// ping threshold: 60 gives 20 and 9 gives 5.
				if (_timer == null && SilentSeconds > 0) {
					_timer = new SOLNOTECTimer(_silenceCheck, SystemMath.Max(5, SilentSeconds / 3), true, false);
				}
			}

			// A reconnect that got in before the old socket noticed the
			// connection was gone.
			if (replaced != null) close(replaced, "replaced");
		}

		public void received(string id, byte[] bytes) {
			if (bytes == null || bytes.Length == 0) return;

			// Bytes for an unknown ID or for a connection already marked dead are discarded.
			WSConn conn = find(id);
			if (conn == null || conn.isDead) return;

			try {
				// conn.read keeps one connection's data in order even if the transport calls in
				// from several threads.
				lock (conn.read) {
					// Any bytes, pongs included, reset the idle clock that _silenceCheck measures.
					Interlocked.Exchange(ref conn.lastSeen, DateTime.UtcNow.Ticks);

					// raw holds bytes not yet parsed; after each handshake or frame the parsers
					// replace it with a fresh stream holding only the leftover bytes.
					conn.raw.Seek(0, SeekOrigin.End);
					conn.raw.Write(bytes, 0, bytes.Length);

					if (!conn.open) {
						// Not even the request line: wait for more.
						if (!pumpHandshake(conn)) return;
					}

					// Frames that arrived in the same chunk as the handshake are parsed in this
					// same call; a false from pumpFrame means either an incomplete frame or a
					// torn-down connection.
					while (conn.open && !conn.isDead) {
						if (!pumpFrame(conn)) break;
					}
				}
			} catch (Exception ex) {
				// Any exception that escapes the parsers or callbacks ends the connection through
				// teardown, which also calls drop.
				onException?.Invoke("Failure handling WebSocket data from " + id, ex);
				teardown(conn, "data error: " + ex.Message);
			}
		}

		public void closed(string id, string why = "connection closed") {
			onConsole?.Invoke("WS | closed " + id + " | " + why);
			WSConn conn;
			lock (_sync) {
				// Unknown IDs are ignored, so a second report of the same loss does nothing.
				if (!clients.TryGetValue(id, out conn)) return;
				// The loss of a socket that a reconnect replaced leaves the reconnect registered.
				if (conn.staleLosses > 0) { conn.staleLosses--; return; }
				clients.Remove(id);
			}
			// drop is not called, because the transport has already reported that the socket is
			// gone.
			close(conn, why);
		}

		public bool Send(string id, string text) {
			onConsole?.Invoke("WS | Send " + id + " | " + text);
			WSConn conn = find(id);
			// Returns false without writing for unknown, still-handshaking or dead connections; a
			// null text goes out as an empty frame.
			if (conn == null || !conn.open || conn.isDead) return false;

			return writeFrame(conn, OPCODE_TEXT, Encoding.UTF8.GetBytes(text ?? string.Empty));
		}

		public bool SendBytes(string id, byte[] data) {
			onConsole?.Invoke("WS | SendBytes(" + id + ") " + (data == null ? 0 : data.Length));
			WSConn conn = find(id);
			if (conn == null || !conn.open || conn.isDead) return false;

			return writeFrame(conn, OPCODE_BINARY, data ?? new byte[0]);
		}

		public void Close(string id) {
			onConsole?.Invoke("WS | Close " + id);
			WSConn conn = find(id);
			if (conn == null) return;

			if (conn.open && !conn.isDead) {
				// 1000 = normal closure.
				writeFrame(conn, OPCODE_CLOSE, new byte[] { 0x03, 0xE8 });
			}
			// The close frame is written first because teardown marks the connection dead and
			// calls drop.
			teardown(conn, "closed locally");
		}

		// --------------------------------------------------------------------
		// Per frame driving
		// --------------------------------------------------------------------

		/// <summary>
		/// Reads the opening handshake out of what has been received. Returns
		/// false if more bytes are needed or the handshake was rejected.
		/// </summary>
		bool pumpHandshake(WSConn conn) {
			// Copies all bytes received so far and scans them again from the start on each call
			// until the blank line that ends the headers appears.
			byte[] buffer = conn.raw.ToArray();
			int end = indexOf(buffer, new byte[] { 0x0D, 0x0A, 0x0D, 0x0A });
			if (end < 0) {
				if (buffer.Length > 16 * 1024) { // no finished request is this large
					writeReject(conn, 400, "Bad Request", "The opening handshake is too long.");
				}
				return false;
			}

			// Only the bytes before the blank line are decoded; the request line is split on
			// single spaces, so "GET /path HTTP/1.1" yields three parts.
			string[] lines   = Encoding.ASCII.GetString(buffer, 0, end).Split(new string[] { "\r\n" }, StringSplitOptions.None);
			string[] request = lines[0].Split(' ');

			onConsole?.Invoke("WS | " + conn.id + " | request \"" + lines[0] + "\"");
			Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
			for (int n = 1; n < lines.Length; n++) {
				int colon = lines[n].IndexOf(':');
				if (colon <= 0) continue;
				string name  = lines[n].Substring(0, colon).Trim();
				string value = lines[n].Substring(colon + 1).Trim();
				// Header names match without regard to case; a repeated header has its values
				// joined with commas, so protocol lines "a" and "b" become "a,b".
				headers[name] = headers.ContainsKey(name) ? headers[name] + "," + value : value;
			}

			string key;
			string upgrade;
			headers.TryGetValue(HEADER_KEY, out key);
			headers.TryGetValue(HEADER_UPGRADE, out upgrade);

			// The Upgrade test is a case-insensitive substring search, so both "WebSocket" and
			// "h2c, websocket" pass.
			if (request.Length < 3 || request[0] != "GET" ||
			    string.IsNullOrEmpty(key) || upgrade == null ||
			    upgrade.IndexOf(VALUE_WEBSOCKET, StringComparison.OrdinalIgnoreCase) < 0) {
				writeReject(conn, 400, "Bad Request", "Not a valid WebSocket opening handshake.");
				return false;
			}

			conn.path = request[1];

			// Without onUpgrade every well-formed handshake is accepted; a handler that throws
			// counts as 500.
			int answer = 101;
			if (onUpgrade != null) {
				try { answer = onUpgrade(conn.id, conn.path, headers); }
				catch (Exception ex) {
					onException?.Invoke("Upgrade handler failed", ex);
					answer = 500;
				}
			}

			if (answer != 101) {
				// Codes that httpStatusText does not list, such as that 500, go out with the text
				// "Service Unavailable".
				writeReject(conn, answer, httpStatusText(answer), string.Format("Request rejected ({0}).", answer));
				return false;
			}

			string chosen = string.Empty;
			string offered;
			if (headers.TryGetValue(HEADER_PROTOCOL, out offered)) {
				// The client's order decides and matching is case-sensitive: an offer of "b, a"
				// with both configured picks "b".
				foreach (string protocol in offered.Split(new char[] { ',' })) {
					string candidate = protocol.Trim();
					if (SubProtocols.Exists(p => p == candidate)) {
						chosen = candidate;
						break;
					}
				}
			}

			// The accept value follows RFC 6455: base64 of the hash of the client key with the
			// fixed GUID appended.
			string accept = Convert.ToBase64String(CPLLCSHA1.compute(Encoding.ASCII.GetBytes(key + WS_GUID)));

			StringBuilder reply = new StringBuilder("HTTP/1.1 101 Switching Protocols\r\n");
			reply.Append(HEADER_UPGRADE		+ ": " + VALUE_WEBSOCKET + "\r\n");
			reply.Append(HEADER_CONNECTION	+ ": " + VALUE_UPGRADE	 + "\r\n");
			reply.Append(HEADER_ACCEPT		+ ": " + accept + "\r\n");
			if (chosen != string.Empty)
				reply.Append(HEADER_PROTOCOL + ": " + chosen + "\r\n");
			reply.Append("\r\n");

			if (!raw(conn, Encoding.ASCII.GetBytes(reply.ToString()))) {
				teardown(conn, "could not send handshake reply");
				return false;
			}

			// Anything that arrived after the handshake belongs to the frame
			// reader.
			int leftover = buffer.Length - (end + 4);
			conn.raw = new MemoryStream();
			if (leftover > 0) conn.raw.Write(buffer, end + 4, leftover);

			// open is set under the same lock that close takes, so a racing close either sees the
			// connection open and reports it, or marks it dead first and it is never opened.
			lock (conn) {
				if (conn.isDead) return false; // closed while we were replying
				conn.open = true;
			}

			onConsole?.Invoke("WS | CONNECTED " + conn.id + " | " + conn.path +
			                  " | subprotocol \"" + chosen + "\"");

			// onOpened runs while received still holds conn.read, so frames arriving meanwhile
			// wait until it returns.
			try { onOpened?.Invoke(conn.id, conn.path, chosen); }
			catch (Exception ex) { onException?.Invoke("Failure in onOpened", ex); }
			return true;
		}

		/// <summary>
		/// Sends only a status line and headers; the body text becomes the teardown reason and
		/// console text and is never sent to the client. A 401 adds a Basic authentication
		/// challenge.
		/// </summary>
		void writeReject(WSConn conn, int status, string text, string body) {
			onConsole?.Invoke("WS | " + conn.id + " | REJECTED | " + status + " | " + body);
			StringBuilder reply = new StringBuilder();
			reply.Append("HTTP/1.1 " + status + " " + text + "\r\n");
			if (status == 401)
				reply.Append(HEADER_AUTH_OUT + ": Basic realm=\"" + VALUE_REALM + "\"\r\n");
			reply.Append(HEADER_CONNECTION + ": close\r\n");
			reply.Append("Content-Type: text/plain\r\n");
			reply.Append("\r\n");

			raw(conn, Encoding.ASCII.GetBytes(reply.ToString()));
			teardown(conn, body);
		}

		static string httpStatusText(int status) {
			switch (status) {
				case 400: return "Bad Request";
				case 401: return "Unauthorized";
				case 403: return "Forbidden";
				case 404: return "Not Found";
				default:  return "Service Unavailable";
			}
		}

		/// <summary>
		/// Returns the first match position or -1; a haystack shorter than the needle gives -1
		/// without looping.
		/// </summary>
		static int indexOf(byte[] haystack, byte[] needle) {
			for (int n = 0; n <= haystack.Length - needle.Length; n++) {
				bool match = true;
				for (int i = 0; i < needle.Length && match; i++) match = haystack[n + i] == needle[i];
				if (match) return n;
			}
			return -1;
		}

		/// <summary>
		/// Reads RFC 6455 frames out of what has been received. Returns false
		/// if more bytes are needed.
		/// </summary>
		bool pumpFrame(WSConn conn) {
			// GetBuffer returns the stream's internal array, which can be longer than the data, so
			// the length comes from the stream.
			byte[] buffer = conn.raw.GetBuffer();
			int length = (int)conn.raw.Length;
			if (length < 2) return false;

			bool fin = (buffer[0] & 0x80) != 0;
			// RSV1-3 are ignored (no extensions are negotiated).
			int opcode = buffer[0] & 0x0F;
			bool masked = (buffer[1] & 0x80) != 0;
			// Lengths 0 to 125 are literal, 126 announces a 16-bit big-endian length and 127 a
			// 64-bit one. Bytes 0x81 0xFE 0x01 0x2C begin a masked 300-byte text frame, with the
			// mask key at offsets 4 to 7 and the payload from 8.
			long payload = buffer[1] & 0x7F;
			int index = 2;

			if (payload == 126) {
				if (length < 4) return false;
				payload = (buffer[2] << 8) | buffer[3];
				index = 4;
			}
			else if (payload == 127) {
				if (length < 10) return false;
				payload = 0;
				for (int n = 0; n < 8; n++) payload = (payload << 8) | buffer[2 + n];
				index = 10;
			}

			// Checked before waiting for the payload, so an oversized declared length is refused
			// at once rather than buffered.
			if (payload < 0 || payload > MaxMessage) {
				teardown(conn, "frame of " + payload + " bytes");
				return false;
			}

			if (masked) index += 4;

			if (length < index + payload) return false; // wait for the rest

			byte[] data = new byte[payload];
			Buffer.BlockCopy(buffer, index, data, 0, (int)payload);

			if (masked) {
				// Each payload byte is XORed with mask key byte n mod 4; the key is the four bytes
				// just before the payload.
				for (int n = 0; n < data.Length; n++) data[n] = (byte)(data[n] ^ buffer[index - 4 + (n % 4)]);
			}

			// Leave whatever is left for the next frame.
			int next = index + (int)payload;
			MemoryStream remaining = new MemoryStream();
			if (length > next) remaining.Write(buffer, next, length - next);
			// The consumed frame leaves raw before the opcode is handled, whatever that handling
			// does.
			conn.raw = remaining;

			switch (opcode) {
				case OPCODE_PING:
					writeFrame(conn, OPCODE_PONG, data);
					break;

				case OPCODE_PONG:
					// Already counted as activity above.
					break;

				case OPCODE_CLOSE:
					// The status code is the first two payload bytes big-endian, 0x03 0xE8 giving
					// 1000; with fewer than two bytes, 1005 is reported and the echoed close frame
					// is empty.
					int code = data.Length >= 2 ? (data[0] << 8) | data[1] : 1005;
					writeFrame(conn, OPCODE_CLOSE, data.Length >= 2 ? new byte[] { data[0], data[1] } : new byte[0]);
					teardown(conn, "client closed (" + code + ")");
					return false;

				default:
					// A text or binary frame starts a new message and discards any unfinished one;
					// continuation frames append to the current message.
					if (opcode == OPCODE_TEXT || opcode == OPCODE_BINARY) {
						conn.messageOpcode = opcode;
						conn.message = new MemoryStream();
					}
					else if (opcode != OPCODE_CONTINUATION) {
						// RFC 6455 5.2: unknown opcodes must fail the connection.
						teardown(conn, "unknown opcode " + opcode);
						return false;
					}

					if (conn.message.Length + data.Length > MaxMessage) {
						teardown(conn, "message too large");
						return false;
					}
					conn.message.Write(data, 0, data.Length);

					// Only a frame with FIN set completes the message.
					if (fin) deliver(conn);
					break;
			}

			return true;
		}

		/// <summary>
		/// Takes the assembled bytes and resets the buffer before calling out, so the next message
		/// starts empty even if a callback throws; binary goes to onBytes, everything else is
		/// decoded as UTF-8 for onMessage.
		/// </summary>
		void deliver(WSConn conn) {
			byte[] message = conn.message.ToArray();
			int opcode = conn.messageOpcode;

			conn.message = new MemoryStream();

			try {
				if (opcode == OPCODE_BINARY) { onBytes?.Invoke(conn.id, message); return; }

				string text = Encoding.UTF8.GetString(message);
				onConsole?.Invoke("WS | <- " + conn.id + " | " + text);
				onMessage?.Invoke(conn.id, text);
			}
			catch (Exception ex) { onException?.Invoke("Failure in message callback", ex); }
		}

		// --------------------------------------------------------------------
		// Low level writing
		// --------------------------------------------------------------------

		/// <summary>
		/// Frames <paramref name="data"/> and writes the whole frame in one piece,
		/// so frames from different callers never interleave on the wire.
		/// </summary>
		bool writeFrame(WSConn conn, int opcode, byte[] data) {
			int length = data.Length;
			// Header size depends on the length: 100 bytes need 2, 300 need 4 (126, 0x01, 0x2C),
			// and 70000 need 10 with the length in the last eight bytes, big-endian.
			int headerSize = length < 126 ? 2 : (length <= 65535 ? 4 : 10);
			byte[] frame = new byte[headerSize + length];

			frame[0] = (byte)(0x80 | opcode); // FIN, no extensions

			if (length < 126) {
				frame[1] = (byte)length;
			}
			else if (length <= 65535) {
				frame[1] = 126;
				frame[2] = (byte)((length >> 8) & 0xFF);
				frame[3] = (byte)(length & 0xFF);
			}
			else {
				frame[1] = 127;
				for (int n = 0; n < 8; n++) frame[2 + n] = (byte)((long)length >> (8 * (7 - n)));
			}

			// Server to client frames are never masked.
			Buffer.BlockCopy(data, 0, frame, headerSize, length);

			return raw(conn, frame);
		}

		/// <summary>
		/// Writes the bytes to the socket, one writer per connection at a time.
		/// </summary>
		bool raw(WSConn conn, byte[] data) {
			// conn.write is a separate lock from conn.read, so pongs written on the receive path
			// and sends from other threads only wait for each other here.
			lock (conn.write) {
				try {
					// A false from send and an exception both return false; the connection is not
					// torn down here.
					if (conn.send(data)) return true;
					onConsole?.Invoke("WS | " + conn.id + " | " + "socket refused the write" + " | " + "output dropped");
					return false;
				}
				catch (Exception ex) {
					onConsole?.Invoke("WS | " + conn.id + " | output dropped | send failed: " + ex.Message);
					return false;
				}
			}
		}

		// --------------------------------------------------------------------
		// Teardown
		// --------------------------------------------------------------------

		WSConn find(string id) {
			if (id == null) return null;
			WSConn conn;
			lock (_sync) { clients.TryGetValue(id, out conn); }
			return conn;
		}

		/// <summary>Fails the connection and unregisters it.</summary>
		void teardown(WSConn conn, string why) {
			onConsole?.Invoke("WS | teardown " + conn.id + " | " + why);
			lock (_sync) {
				WSConn current;
				// The entry is removed only if it is still this instance, so tearing down a
				// connection that a reconnect has replaced leaves the new one registered.
				if (clients.TryGetValue(conn.id, out current) && ReferenceEquals(current, conn)) {
					clients.Remove(conn.id);
				}
			}

			close(conn, why);

			try { conn.drop?.Invoke(); } catch { }
		}

		/// <summary>
		/// Marks the connection dead and, if it was open, reports the close
		/// exactly once.
		/// </summary>
		void close(WSConn conn, string why) {
			onConsole?.Invoke("WS | close " + conn.id + " | " + why);

			// isDead is set even for connections that never opened, which stops further reads and
			// sends on them.
			lock (conn) {
				conn.isDead = true;
				if (!conn.open) return;
				conn.open = false;
			}

			// A second guard that lets onClosed run at most once per WSConn.
			if (Interlocked.Exchange(ref conn.closeHandled, 1) != 0) return;

			onConsole?.Invoke("WS | onCLOSED " + conn.id + " | " + why);
			try { onClosed?.Invoke(conn.id, why); }
			catch (Exception ex) { onException?.Invoke("Failure in onClosed", ex); }
		}

		// --------------------------------------------------------------------
		// Keep alive
		// --------------------------------------------------------------------

		void _silenceCheck() {
			onConsole?.Invoke("WS | Checking for dead WebSockets");
			int limit = SilentSeconds;
			if (limit <= 0) return;

			List<WSConn> snapshot;
			lock (_sync) {
				// A snapshot lets teardown, which takes _sync, run inside the loop.
				snapshot = new List<WSConn>(clients.Values);
			}

			foreach (WSConn conn in snapshot) {
				try {
					if (conn.isDead) continue;

					long idle = (DateTime.UtcNow.Ticks - Interlocked.Read(ref conn.lastSeen)) / TimeSpan.TicksPerSecond;

					if (!conn.open) {
						// A handshake that has neither completed nor failed.
						if (idle >= SystemMath.Min(limit, 30)) teardown(conn, "handshake stalled " + idle + "s");
						continue;
					}

					// With SilentSeconds 60, an idle time of 20 to 59 seconds sends a ping on each
					// check and 60 or more closes the connection; the client's pong refreshes
					// lastSeen in received.
					if (idle >= limit) {
						onConsole?.Invoke("WS | No response from " + conn.id + " for " + idle + "s. Closing the connection.");
						teardown(conn, "no response for " + idle + " seconds");
					}
					else if (idle >= SystemMath.Max(5, limit / 3)) {
						writeFrame(conn, OPCODE_PING, new byte[0]);
					}
				}
				catch (Exception ex) {
					onConsole?.Invoke("WS | Keep-alive check failed: " + ex.Message);
				}
			}
		}

		// --------------------------------------------------------------------
		// Dispose
		// --------------------------------------------------------------------

		public void Dispose() {
			if (disposed) return;
			disposed = true;
			onConsole?.Invoke("WS | Disposing");

			List<WSConn> snapshot;
			lock (_sync) {
				snapshot = new List<WSConn>(clients.Values);
				clients.Clear();
				// The timer is disposed under the same lock that accepted takes to create it.
				_timer?.Dispose(); _timer = null;
			}

			foreach (WSConn conn in snapshot) {
				// Connections are reported closed and dropped without a close frame being sent.
				close(conn, "server stopping");
				try { conn.drop?.Invoke(); } catch { }
			}
		}

		// --------------------------------------------------------------------
		// Connection state
		// --------------------------------------------------------------------

		sealed class WSConn {
			public string id;
			public Func<byte[], bool> send;
			public Action drop;
			public int messageOpcode;
			public volatile bool open;
			public volatile bool isDead;
			public int closeHandled;
			/// <summary>Losses of replaced sockets that closed still has to ignore; guarded by _sync.</summary>
			public int staleLosses;
			public readonly object read = new object();
			public readonly object write = new object();
			public MemoryStream raw = new MemoryStream();
			/// <summary>
			/// The message assembled from fragments; messageOpcode records whether it is text or
			/// binary.
			/// </summary>
			public MemoryStream message = new MemoryStream();
			public string path = string.Empty;
			public long lastSeen = DateTime.UtcNow.Ticks;
		}
	}
}
