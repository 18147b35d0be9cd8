using System;
using System.Net;

namespace LantaTec
{
	/// <summary>
	///  Questa classe deriva dalla classe System.Net.WebClient di C# di base con l'aggiunta 
	///  alla gestione dei cookies
	/// </summary>
	public class WebClientEx : WebClient
	{
		private CookieContainer container = new CookieContainer();

		/// <summary>
		/// COSTRUTTORE
		/// </summary>
		/// <param name="container">Il CookieContainer  che deve essere sempre installato</param>
		public WebClientEx(CookieContainer container)
		{
			// Replaces the field's initial container, so all requests use the container the caller
			// passes in.
			this.container = container;
		}

		/// <summary>
		///  Proprirtà per leggere e/o settare il cookiecontainer utilizzato
		/// </summary>
		public CookieContainer CookieContainer
		{
			get { return container; }
			set { container = value; }
		}

		/// <summary>
		///  OVERRIDE    
		/// </summary>
		/// <param name="address"></param>
		protected override WebRequest GetWebRequest(Uri address)
		{
			WebRequest webRequest = base.GetWebRequest(address);
			// Every request made by this client times out after 3000 ms.
			webRequest.Timeout = 3000; //milliseconds   
			var httpRequest = webRequest as HttpWebRequest;
			if (httpRequest != null)
			{
				// Only HTTP requests get the cookie container. Other request types keep only the
				// timeout.
				httpRequest.CookieContainer = container;
			}
			return webRequest;
		}

		/// <summary>
		///  OVERRIDE    
		/// </summary>
		/// <param name="request"></param>
		/// <param name="result"></param>
		protected override WebResponse GetWebResponse(WebRequest request, IAsyncResult result)
		{
			WebResponse response = base.GetWebResponse(request, result);
			// Both the synchronous and the asynchronous response paths store received cookies back
			// into the shared container.
			ReadCookies(response);
			return response;
		}

		/// <summary>
		///  OVERRIDE    
		/// </summary>
		/// <param name="request"></param>
		protected override WebResponse GetWebResponse(WebRequest request)
		{
			WebResponse response = base.GetWebResponse(request);
			ReadCookies(response);
			return response;
		}

		/// <summary>
		///  Legge i cookies dalla response      
		/// </summary>
		private void ReadCookies(WebResponse webResponse)
		{
			var httpResponse = webResponse as HttpWebResponse;
			if (httpResponse != null)
			{
				CookieCollection cookies = httpResponse.Cookies;
				container.Add(cookies);
			}
		}
	}
}
