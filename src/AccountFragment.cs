/*
 * Shows either a login form or a logged-in panel on one screen, chosen from GlobalValues.loggedIn,
 * and switches between them in place when the user logs in or out. OnCreateView finds the views,
 * sets the starting state and wires every button. The login handler sends a command with a hash
 * computed by extensions.sha256 from username and password, parses the JSON reply, and on success
 * stores the credentials in GlobalValues and through AddressBookManager. The other buttons open
 * server pages in an external viewer, swap in another fragment or change the main navigation, and
 * setTitoloPagina styles the page title.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Android.Content;
using Android.OS;
using Android.Net;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.AppCompat.App;
using Newtonsoft.Json;
using LantaTec.Fragments;
using Google.Android.Material.AppBar;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Views.InputMethods;

namespace LantaTec
{
	public class AccountFragment : AndroidX.Fragment.App.Fragment
	{
		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
			
  		}

		/// <summary>
		/// Resets the main activity's toolbar on every resume: back control hidden, the
		/// NuovoImpianto action shown.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();
			GlobalValues.mainVC.ShowBack(false);
			GlobalValues.mainVC.ShowNuovoImpianto();

		}

		/// <summary>
		/// Loads a string resource into txt and bolds the characters before its first space; the
		/// title is expected to contain one. For a title "Ab Cd", IndexOf gives 2 and the span
		/// covers indices 0 to 2, bolding "Ab".
		/// </summary>
		public void setTitoloPagina(int resource,TextView txt)

		{
			string titoloPagina=Resources.GetString(resource);
			int pos = titoloPagina.IndexOf(" ");
			// Crea uno SpannableStringBuilder
			SpannableStringBuilder spannableCapStr = new SpannableStringBuilder(titoloPagina);
			// Imposta lo span
			spannableCapStr.SetSpan(new StyleSpan(TypefaceStyle.Bold), 0, pos, SpanTypes.ExclusiveExclusive);
			// Associa lo spannable alla Textview
			txt.SetText(spannableCapStr, TextView.BufferType.Spannable);


		}
		

		[Obsolete]
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// attachToRoot is false because the framework attaches the returned view to the
			// container itself.
			var view = inflater.Inflate(Resource.Layout.fragment_account, container, false);

			LinearLayout pnlLoggedin = view.FindViewById<LinearLayout>(Resource.Id.pnlLoggedIn);
			LinearLayout pnlLogin = view.FindViewById<LinearLayout>(Resource.Id.pnlLogin);
			EditText txtLoggedInName = view.FindViewById<EditText>(Resource.Id.txtLoggedInName);
			Button btnLogin = view.FindViewById<Button>(Resource.Id.btnLogin);
			Button btnLogout = view.FindViewById<Button>(Resource.Id.btnLogout);
			Button btnRegister = view.FindViewById<Button>(Resource.Id.btnRegister);
			Button btnVaiImpianti = view.FindViewById<Button>(Resource.Id.btnVaiImpianti);

			TextView txtUsername = view.FindViewById<TextView>(Resource.Id.txtUsername);
			txtUsername.SetHint(Resource.String.username);

			TextView txtPassword = view.FindViewById<TextView>(Resource.Id.txtPassword);
			txtPassword.SetHint(Resource.String.password);

			TextView txtConnectedLabel = view.FindViewById<TextView>(Resource.Id.txtConnectedLabel);

			TextView btnPasswordReset=view.FindViewById<TextView>(Resource.Id.btnPasswordReset);
			TextView btnPasswordCambio = view.FindViewById<TextView>(Resource.Id.btnLostPasswordLink);
			TextView btnElencoImpianti = view.FindViewById<TextView>(Resource.Id.btnElencoImpianti);
		
			// Pressing Done on the password keyboard acts like tapping the login button and then
			// hides the soft keyboard; any other editor action is marked unhandled so default IME
			// processing still runs.
			txtPassword.EditorAction += (sender,
						e) =>
						{

							if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
							{
								btnLogin.PerformClick();
								InputMethodManager inputManager = (InputMethodManager)Context.GetSystemService(Context.InputMethodService);
								inputManager.HideSoftInputFromWindow(txtPassword.WindowToken, HideSoftInputFlags.None);
							}
								else
								{
									e.Handled = false;

								}
						};





			// Sets the starting state from the global login flag. The login and logout handlers
			// below repeat the same four changes (title, panel visibility, both button labels), so
			// all three places must be kept in step.
			if (GlobalValues.loggedIn == true)
			{

				txtLoggedInName.Text = GlobalValues.username;

				setTitoloPagina(Resource.String.my_system, txtConnectedLabel);
				pnlLogin.Visibility = ViewStates.Gone;
				pnlLoggedin.Visibility = ViewStates.Visible;
				btnRegister.Text = Resources.GetString(Resource.String.account_signup);
				btnVaiImpianti.Text = Resources.GetString(Resource.String.vai_impianti);
			}
			else
			{
				setTitoloPagina(Resource.String.my_account, txtConnectedLabel);

				pnlLogin.Visibility = ViewStates.Visible;
				pnlLoggedin.Visibility = ViewStates.Gone;
				btnRegister.Text = Resources.GetString(Resource.String.account_new);
				btnVaiImpianti.Text = Resources.GetString(Resource.String.vai_elenco_impianti);
			}
			// The three link handlers open pages on GlobalValues.connectionHost through an
			// ACTION_VIEW intent; only the path differs between them.
			btnPasswordReset.Click += (sender, e) =>
			{

				Android.Content.Intent intent;
				var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/recoverPassword.php");
				intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
				Activity.StartActivity(intent);
			};

			btnPasswordCambio.Click += (sender, e) =>
			{
				Android.Content.Intent intent;
				var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/cambioPassword.php");
				intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
				Activity.StartActivity(intent);
			};

			btnElencoImpianti.Click += (sender, e) =>
			{
				Android.Content.Intent intent;
				var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/listImpianti.php");
				intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
				Activity.StartActivity(intent);
			};

			// Switches the main activity's navigation to the item whose id is navigation_logout.
			btnVaiImpianti.Click += (sender, e) =>
			{
				GlobalValues.mainVC.gotoMenu(Resource.Id.navigation_logout);
				

			};

			// One button with two roles that match its label. When logged in, it opens the systems
			// list page on the server. Otherwise it replaces the fragment container with the
			// new-account form and adds the transaction to the back stack, so Back returns here.
			btnRegister.Click+= (sender, e) =>
			{
				
				if (GlobalValues.loggedIn==true)
					{ 
						Android.Content.Intent intent;
						var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/listImpianti.php");
						intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
						Activity.StartActivity(intent);
					
					}
					else
					{

						AndroidX.Fragment.App.FragmentTransaction transaction = FragmentManager.BeginTransaction();
						AccountNuovoFragment fragment = new AccountNuovoFragment();
						transaction.Replace(Resource.Id.fragment_container, fragment);
						transaction.SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade);
						transaction.AddToBackStack(null);
						transaction.Commit();

					}

			};
			
			// Clears the session through GlobalValues.logout and returns the screen to the
			// logged-out state. It also empties the in-memory notification list before refreshing
			// the badge, so the badge reflects the empty list.
			btnLogout.Click += (sender, e) =>
			{
				
				GlobalValues.logout();
				
					pnlLoggedin.Visibility = ViewStates.Gone;
					pnlLogin.Visibility = ViewStates.Visible;
					setTitoloPagina(Resource.String.my_account, txtConnectedLabel);

					btnRegister.Text = Resources.GetString(Resource.String.account_new);
			   btnVaiImpianti.Text = Resources.GetString(Resource.String.vai_elenco_impianti);
			   GlobalValues.RemNotifications = new List<remoteNotification>();
			   GlobalValues.mainVC.setNotificationsBadge();

				
			};


			btnLogin.Click += (sender, e) =>
				{
					// Both fields must contain something other than whitespace; otherwise the user
					// is asked to fill them in and nothing is sent.
					if (txtUsername.Text.Trim() != "" && txtPassword.Text.Trim() != "")
					{
						var cmd = new Dictionary<string, string>();
						cmd.Add("command", "checkuser3");
						cmd.Add("email",  txtUsername.Text);
						// The hash input is the trimmed username followed directly by the trimmed
						// password, while the email field is sent exactly as typed.
						var hashedPwd = extensions.sha256(txtUsername.Text.Trim() + txtPassword.Text.Trim()); //esattamente come in PHP
						// The call returns the reply text; an empty string is handled below as a
						// failure to reach the servers.
						string reply = GlobalValues.sendGetMessageToServer(cmd, hashedPwd);
						Console.WriteLine(reply);
						if (reply != "")

						{

								// A reply that is not JSON or has no "login" key is a server connection
								// failure. "result" is read only on KO, and any unrecognised result keeps
								// the generic authentication-failure message.
								Dictionary<string, string> replyValues;
								try { replyValues = JsonConvert.DeserializeObject<Dictionary<string, string>>(reply) ?? new Dictionary<string, string>(); }
								catch (JsonException) { replyValues = new Dictionary<string, string>(); }
								if (replyValues.GetValueOrDefault("login") == "OK")
								{
									// On success the credentials go into GlobalValues for this
									// session and are persisted through
									// AddressBookManager.SaveAuthinfo. Then the screen switches to
									// the logged-in state.
									GlobalValues.loggedIn = true;
									GlobalValues.username = txtUsername.Text;
									GlobalValues.unpwdHash = hashedPwd;
									authInfo savedAuth=new authInfo();
									savedAuth.hash=hashedPwd;
									savedAuth.username=txtUsername.Text;
									AddressBookManager.SaveAuthinfo(savedAuth);

										


									pnlLogin.Visibility = ViewStates.Gone;
									btnRegister.Text = Resources.GetString(Resource.String.account_signup);
									btnVaiImpianti.Text = Resources.GetString(Resource.String.vai_impianti);

									pnlLoggedin.Visibility = ViewStates.Visible;
									setTitoloPagina(Resource.String.my_system, txtConnectedLabel);

									txtLoggedInName.Text = GlobalValues.username;
									// The push token is sent to the server only when notifications
									// are enabled.
									if (GlobalValues.enableNotifications == true)
									{
										GlobalValues.sendToken();
									}

								}
								else if (replyValues.GetValueOrDefault("login") == "KO")
								{
									int messageId=Resource.String.authentification_fail;
									if(replyValues.GetValueOrDefault("result")=="UserNotExists")
										messageId = Resource.String.user_not_exists;
									else if(replyValues.GetValueOrDefault("result")=="Inactive")
										messageId = Resource.String.user_inactive;
									else if(replyValues.GetValueOrDefault("result")=="AuthFail")
										messageId = Resource.String.authentification_fail;
									ConnectionSupport.MakeToast(messageId);
								}
								else
								{
									ConnectionSupport.MakeToast(Resource.String.connection_servers_fail);
								}

						}
						else
						{

							ConnectionSupport.MakeToast(Resource.String.connection_servers_fail);

						}
					}
					else
					{

						ConnectionSupport.MakeToast(Resource.String.compile_user_pass);
						
					}
				};

				return view;
		}

		
    }
}
