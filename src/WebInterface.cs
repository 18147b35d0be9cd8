/*
 * Wraps an HttpClient built on AndroidClientHandler whose cookie container is exposed as cookies,
 * so cookies set by responses can be read or shared with other code. Both request methods return
 * null instead of throwing.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using Xamarin.Android.Net;
using System.Threading.Tasks;
using System.Threading;
using System.Net;

namespace LantaTec
{
    public class WebInterface
    {
		private HttpClient _client;
		public CookieContainer cookies;
		public Uri baseUrl;

		public WebInterface()
		{
            cookies = new CookieContainer();
            var httpClientHandler = new AndroidClientHandler();
            httpClientHandler.CookieContainer = cookies;
			_client = new HttpClient(httpClientHandler);
		}

		/// <summary>
		/// Shares the caller's container, so cookies received here also appear in it.
		/// </summary>
		public WebInterface(CookieContainer container)
		{
			cookies = container;
			var httpClientHandler = new AndroidClientHandler();
			httpClientHandler.CookieContainer = cookies;
			_client = new HttpClient(httpClientHandler);
		}

		/// <summary>
		/// Esegue una richiesta POST
		/// </summary>
		/// <param name="resource">Resource Path</param>
		/// <param name="data">Dati in formato Dictionary</param>
		/// <returns></returns>
		public async Task<HttpResponseMessage> MakePostRequest(string resource, Dictionary<string, string> data, DateTime? requestDate = null)
		{
			try
			{
				var content = new FormUrlEncodedContent(data);
				// This class never sets BaseAddress, so resource must be an absolute URL;
				// otherwise the call throws and null is returned. Non-success status codes still
				// come back as a response.
				var response = await _client.PostAsync(resource, content);
				baseUrl = _client.BaseAddress;
				return response;
			}
			catch (Exception)
			{
				return null;
			}
		}

		/// <summary>
		/// Esegue una richiesta GET
		/// </summary>
		/// <param name="resource">Resource Path</param>
		/// <returns></returns>
		public async Task<HttpResponseMessage> MakeGetRequest(string resource, int connTimeout, DateTime? requestDate = null)
		{
			try
			{
				var request = new HttpRequestMessage
				{
					RequestUri = new Uri(resource),
					Method = HttpMethod.Get
				};

				baseUrl = _client.BaseAddress;

				// connTimeout is in seconds; when it elapses the send is cancelled, the exception
				// is caught and null is returned. A value of 0 cancels at once.
				using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(connTimeout));
				var response = await _client.SendAsync(request, cts.Token);

				return response;
			}
			catch (Exception err)
			{
				Console.WriteLine("Error: "+err.Message);
				return null;
			}
		}
	}
}
