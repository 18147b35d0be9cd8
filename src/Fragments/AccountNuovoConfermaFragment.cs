/*
 * Collects a username, email, password and confirmation, checks them locally, and sends a
 * new-account request to the remote users URL as a GET query string. Checks run in a fixed order
 * (password rules, match, email format, username) and stop at the first failure with a toast. The
 * reply is split on commas: a lone "OK" opens a dialog whose button clears the back stack,
 * "KO,text" shows the server text, and anything else or an exception shows a generic error. The
 * loading overlay appears only after every check passes and is hidden in the finally block.
 */
using System;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Android.Content;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.OS;
using AndroidX.Fragment.App;


namespace LantaTec.Fragments
{
	public class AccountNuovoConfermaFragment : Fragment
	{

		private TextView txtUsername, txtEmail, txtPassword, txtConfirmPassword;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override void OnResume()
		{
			base.OnResume();

            // Enables the back control each time the form becomes visible again.
            GlobalValues.mainVC.ShowBack(true);
        }

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{            
			var view = inflater.Inflate(Resource.Layout.AccountNuovoConfermaFragment, container, false);

			txtUsername = view.FindViewById<TextView>(Resource.Id.nuovoaccount_conferma_username_textview);
			txtEmail = view.FindViewById<TextView>(Resource.Id.nuovoaccount_conferma_email_textview);
			txtPassword = view.FindViewById<TextView>(Resource.Id.nuovoaccount_conferma_password_textview);
			txtConfirmPassword = view.FindViewById<TextView>(Resource.Id.nuovoaccount_conferma_confirmpassword_textview);


			var createaccount_button = view.FindViewById<Button>(Resource.Id.createaccount_button);
			createaccount_button.Click += (sender, e) =>
			{
				doCreaUtente();
            };

            return view;
        }

		/// <summary>
		/// Runs on the UI thread up to the await, so all four fields are read before the request
		/// starts.
		/// </summary>
		public async void doCreaUtente()
		{
            GlobalValues.mainVC.DismissKeyboard();

            // Every value is trimmed, so a password typed as " secret1 " is checked and sent as
            // "secret1".
            String password = txtPassword.Text.Trim();
			String confirmpassword = txtConfirmPassword.Text.Trim();
			String email = txtEmail.Text.Trim();
			String username = txtUsername.Text.Trim();

			//errore password
			if (!isValidPassword(password))
			{
                ConnectionSupport.MakeToast(Resource.String.MANAGE_PASSWORD_CONFIRM_ERROR_2);
                return;
			}

			// errore confirm password
			if (password != confirmpassword)
			{
				ConnectionSupport.MakeToast(Resource.String.MANAGE_PASSWORD_CONFIRM_ERROR_1);
                return;
			}

			// errore mail
			if (!isValidEmail(email))
			{
                ConnectionSupport.MakeToast(Resource.String.MANAGE_ACCOUNT_CREA_SENT_ERROR);
                return;
			}

			// errore username
			if (username.Length <= 0)
			{
                ConnectionSupport.MakeToast(Resource.String.NUOVOACCOUNT_CONFERMA_ERROR1);
                return;
			}

            GlobalValues.mainVC.showLoadingOverlay(true);

			string connetUrl = GlobalValues.remoteUtentiuUrl + "?";
			connetUrl += "IDUtente=-1&";
			connetUrl += "Nome=" + Uri.EscapeDataString(username) + "&";
			// The "|" joins email and password, which is one reason isValidPassword rejects "|";
			// the email regex does not accept it either.
			connetUrl += "data=" + Uri.EscapeDataString(EncodeFromString(email + "|" + password)) + "&";

			using WebClient conn = new WebClient();
			try
			{
				var reply = await conn.DownloadStringTaskAsync(connetUrl);

				// On a null reply nothing is shown, but the finally block still hides the overlay.
				if (reply != null)
				{
					string[] replyParts = reply.Split(",");

					// "OK" gives length 1 and counts as success, while "OK,x" falls to the generic
					// error. "KO,Nome esistente" toasts "Nome esistente"; a server text that
					// itself contains a comma is cut at the first comma.
					if (replyParts[0] == "OK" && replyParts.Length == 1)
					{
                        var message = GlobalValues.mainVC.Resources.GetString(Resource.String.NUOVOACCOUNT_CONFERMA_SUCCESS);

						// The returned task is not awaited; navigation happens only when the user
						// taps the dialog button.
						DisplayCustomDialog("Operazione Completata", message, "OK", "");
					}else if (replyParts[0] == "KO" && replyParts.Length > 1)
					{
                        ConnectionSupport.MakeToast(replyParts[1]);
					}
					else
					{
                        ConnectionSupport.MakeToast(Resource.String.MANAGE_ACCOUNT_CREA_SENT_ERROR);
					}
				}
			}
			catch (Exception)
			{
                ConnectionSupport.MakeToast(Resource.String.MANAGE_ACCOUNT_CREA_SENT_ERROR);
			}
			finally
			{
				GlobalValues.mainVC.showLoadingOverlay(false);
			}
		}

        /// <summary>
        /// Builds an AppCompat alert on the main activity using the MyAlert style, with title,
        /// message and one positive button.
        /// </summary>
        Task<string> DisplayCustomDialog(string dialogTitle, string dialogMessage, string dialogPositiveBtnLabel, string dialogNegativeBtnLabel)
        {
            TaskCompletionSource<string> task = new TaskCompletionSource<string>();
            AndroidX.AppCompat.App.AlertDialog.Builder alert = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.MyAlert);

            alert.SetTitle(dialogTitle);
            alert.SetMessage(dialogMessage);

            alert.SetPositiveButton(dialogPositiveBtnLabel, (senderAlert, args) =>
            {
                FragmentTransaction fragTrans = this.FragmentManager.BeginTransaction();
                // The activity's back stack is cleared first, then this fragment's manager pops
                // once, returning the user past the account screens.
                GlobalValues.mainVC.ClearBackStack();
                this.FragmentManager.PopBackStack();
            });

            Android.App.Dialog dialog = alert.Create();

            dialog.Show();
            return task.Task;
        }

		public static String EncodeFromString(String plainText)
		{
			char[] chars = plainText.ToCharArray();
			String encoded = "";
			for (int i = 0; i < chars.Length; i++)
			{
				char c = chars[i];
				int code = c;
				code++;
				char shifted = (char)code;
				encoded += shifted;
			}
			return encoded;
		}

		public bool isValidPassword(string password)
		{
			// Needs at least six characters and no "&" or "|": "abc&defg" fails, while "abcdef"
			// passes.
			if (password.Length < 6 || password.IndexOf("&") >= 0 || password.IndexOf("|") >= 0)
			{
				return false;
			}
			return true;
		}

		public bool isValidEmail(string email)
		{
            if (Regex.Match(email, @"^([\w\.\-]+)@([\w\-]+)((\.(\w){2,})+)$").Success)
			{
                return true;
			}
			else
			{
				return false;
			}
		}

    }
}
