/*
 * A synchronous HTTP client over the framework's HttpClient. Link sets the base address, timeout and
 * accepted content type; each postBytes records whether the server answered, its status, and why
 * there was no answer.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;

namespace SOLNOTEC.Support {
	public class SOLNOTECHttp : IDisposable {
		public Action<string> onConsole = null;
		public Action<string, Exception> onException = null;

		readonly bool keepAlive;
		readonly bool acceptAnyCertificate;
		HttpClient _client;

		public bool Answered { get; private set; }
		public int Status { get; private set; }
		public bool Succeeded { get { return Answered && Status >= 200 && Status < 300; } }
		public string NoAnswerReason { get; private set; } = string.Empty;

		public SOLNOTECHttp(bool keepAlive, bool acceptAnyCertificate) {
			this.keepAlive = keepAlive;
			this.acceptAnyCertificate = acceptAnyCertificate;
		}

		/// <summary>
		/// False when baseUrl is not an absolute http or https address.
		/// </summary>
		public bool Link(string baseUrl, int timeoutSeconds, string contentType) {
			onConsole?.Invoke("http link " + baseUrl);
			Uri uri;
			if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return false;

			HttpClientHandler handler = new HttpClientHandler();
			if (acceptAnyCertificate) handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
			_client?.Dispose();
			_client = new HttpClient(handler) { BaseAddress = uri, Timeout = TimeSpan.FromSeconds(timeoutSeconds) };
			_client.DefaultRequestHeaders.ConnectionClose = !keepAlive;
			_client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
			return true;
		}

		/// <summary>
		/// Returns the reply body of any status, or null when no answer came.
		/// </summary>
		public byte[] postBytes(string path, byte[] body, Dictionary<string, string> headers, string contentType) {
			Answered = false;
			Status = 0;
			NoAnswerReason = string.Empty;
			try {
				if (_client == null) {
					NoAnswerReason = "not linked";
					return null;
				}
				using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, path)) {
					request.Content = new ByteArrayContent(body ?? new byte[0]);
					request.Content.Headers.ContentType = new MediaTypeHeaderValue(contentType);
					if (headers != null) {
						foreach (KeyValuePair<string, string> header in headers) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
					}
					using (HttpResponseMessage response = _client.Send(request)) {
						Answered = true;
						Status = (int)response.StatusCode;
						onConsole?.Invoke("http " + path + " " + Status);
						return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
					}
				}
			}
			catch (Exception ex) {
				NoAnswerReason = ex.Message;
				onConsole?.Invoke("http " + path + " no answer: " + ex.Message);
			}
			return null;
		}

		public void Dispose() {
			_client?.Dispose();
			_client = null;
		}
	}
}
