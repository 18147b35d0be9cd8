using System;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net;
using Polly;
using Xamarin.Android.Net;
using AVEbusSharp;
using System.Net.Http;
using AndroidX.RecyclerView.Widget;
using Android.Views;
using AndroidX.Core.App;
using Android.Widget;
using AndroidX.AppCompat.App;
using Android.Content;
using Android.Webkit;
using Android.Graphics;
using Microsoft.Maui.Networking;
using static Android.Preferences.PreferenceActivity;
using Plugin.CurrentActivity;
using System.Security.Cryptography;
using AndroidX.Fragment.App;
using Android.App;
using Android.OS;
using Android.Content.PM;
using Android.Text.Method;
using Android.Text;
using Android.Content.Res;
using Android.Preferences;
using Java.Interop;
using Microsoft.Maui.Storage;

namespace LantaTec
{
	/// <summary>
	/// Extension helpers for hashing strings and for listing every cookie held by a
	/// CookieContainer.
	/// </summary>
	public static class extensions
	{
		/// <summary>
		/// Calcola il valore hash sha256 di una stringa
		/// </summary>
		/// <param name="randomString">La stringa da elaborare</param>
		public static string sha256(this string randomString)
		{
			var crypt = new SHA256Managed();
			var hash = new StringBuilder();
			// The input is encoded as UTF-8 first, so the same text always gives the same hash.
			byte[] crypto = crypt.ComputeHash(Encoding.UTF8.GetBytes(randomString));
			foreach (byte theByte in crypto)
			{
				// Each byte becomes two lowercase hex digits, e.g. 0x0A gives "0a", so the result
				// is always 64 characters long.
				hash.Append(theByte.ToString("x2"));
			}
			return hash.ToString();
		}

		/// <summary>
		/// Vengono estratti tutti i cookies da un'istanza di System.Net.Cookiecontainer
		/// </summary>
		/// <param name="cookieContainer">L'elenco Cookies da estrarre</param>
		public static IEnumerable<Cookie> GetAllCookies(this CookieContainer cookieContainer)
		{
			// CookieContainer has no public way to list all its cookies, so its non-public domain
			// table is read by field name. These names must match the runtime's private layout.
			Hashtable domains = (Hashtable)cookieContainer.GetType().GetField("m_domainTable", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cookieContainer);
			IList<Cookie> cookies = new List<Cookie>();
			// Retries on InvalidOperationException, waiting one second before each of up to three
			// retries.
			ISyncPolicy policy = Policy.Handle<InvalidOperationException>()
									 .WaitAndRetry(
									 new TimeSpan[]
									 {                                  
		                                  TimeSpan.FromSeconds(1),
		                                  TimeSpan.FromSeconds(1),
		                                  TimeSpan.FromSeconds(1)
									 }
		                         );

			return (IEnumerable<Cookie>)policy.Execute(() =>
			{
				cookies.Clear();
				foreach (DictionaryEntry pathDictEntry in domains)
				{
					SortedList pathList = (SortedList)pathDictEntry.Value.GetType().GetField("m_list", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(pathDictEntry.Value);
					foreach (var entry in pathList)
					{
						var cookieCollection = (CookieCollection)((DictionaryEntry)entry).Value;
						foreach (Cookie cookie in cookieCollection)
						{
							cookies.Add(cookie);
						}
					}
				}
				return cookies;
			});
		}
	}
}
