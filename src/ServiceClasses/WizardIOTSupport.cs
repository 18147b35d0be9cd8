/*
 * Gathers helpers for the IOT setup wizard: a local connect, and a confirmation dialog that
 * reports the user's choice as a Task. It also stores the direct-connection IP, toggles password
 * visibility and posts error toasts to the UI thread. The file also holds the row holder for the
 * wizard's installation dialog.
 */
using System;
using System.Net;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using Android.App;
using System.Threading.Tasks;
using LantaTec.ServiceClasses;
using Android.Text.Method;

namespace LantaTec.ServiceClasses
{
	public class WizardIOTSupport
	{

		public WizardIOTSupport()
		{
		}

		public static void Connect(string ip_address, Context context)
		{
			// Passes a new, empty cookie container for each connect.
			ConnectionSupport.doConnectLocale(ip_address, new CookieContainer(), context);
		}

		/// <summary>
		/// The yes button connects to the detected address and clears the back stack on the UI
		/// thread, and completes the task with that address. The other button completes it with an
		/// empty string.
		/// </summary>
		public static Task<string> DisplayDialogConfirmImpianto(UDPReponse impianto, FragmentActivity activity, Context context)
		{
			// The task completes only when one of the two buttons is pressed; callers that await
			// it wait until then.
			var tcs = new TaskCompletionSource<string>();

			// The builder uses GlobalValues.mainVC, while the texts come from context.
			var alert = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.AppCompatAlertDialogStyle);
			alert.SetTitle(context.Resources.GetString(Resource.String.ip_new));

			// The message joins the detected-name text, the installation name, the address text
			// and the IP, then a blank line and the open prompt.
			String msg = context.Resources.GetString(Resource.String.ip_rilevato) +" "+ impianto.nome+" ";
			msg+= context.Resources.GetString(Resource.String.ip_avere) +" "+ impianto.ip_address+"\n\n";
			msg += context.Resources.GetString(Resource.String.ip_open);
			alert.SetMessage(msg);
			alert.SetPositiveButton(context.Resources.GetString(Resource.String.yes_txt), (senderAlert, args) =>
			{
				activity.RunOnUiThread(() =>
				{
					WizardIOTSupport.Connect(impianto.ip_address,context);
					GlobalValues.mainVC.ClearBackStack();
				});
				tcs.SetResult(impianto.ip_address);
			});

			alert.SetNegativeButton(context.Resources.GetString(Resource.String.dontshow_txt), (senderAlert, args) =>
			{
				tcs.SetResult("");
			});
			Dialog dialog = alert.Create();
			dialog.Show();
			return tcs.Task;
		}

		public static void setIPAddressByType(string ipaddress, Context context)
		{
			var prefs = Android.Preferences.PreferenceManager.GetDefaultSharedPreferences(context);
			var editor = prefs.Edit();
			// Saves under the single key directConnectionLocaleIp, replacing any earlier address;
			// Commit writes synchronously.
			editor.PutString("directConnectionLocaleIp", ipaddress);
			editor.Commit();
		}

		public static void EyePasswordClicked(Button btn, EditText txt)
		{
			//Torna visibile la password inserita per l'accesso al PW server dell'impianto
			if ((int)btn.Tag == 0)
			{
				btn.Tag = 1;
				btn.SetBackgroundResource(Resource.Drawable.eye_on);
				txt.TransformationMethod = new HideReturnsTransformationMethod();
			}
			else
			{
				btn.Tag = 0;
				btn.SetBackgroundResource(Resource.Drawable.eye_off);
				txt.TransformationMethod = new PasswordTransformationMethod();
			}
		}
        /// <summary>
        /// The error helpers show their toast on activity's UI thread, so they can be called from
        /// background threads.
        /// </summary>
        public static void ErroreWiFi(FragmentActivity activity)
		{
			activity.RunOnUiThread(() =>
			{
				ConnectionSupport.MakeToast(Resource.String.error_wifiping);
			});
		}

		public static void ErroreRN(FragmentActivity activity)
		{
			activity.RunOnUiThread(() =>
			{
				// Unlike the other helpers, this one also hides the wait overlay.
				GlobalValues.HideWait();
				ConnectionSupport.MakeToast(Resource.String.error_st2);
			});
		}

		public static void ErroreWifiNonTrovate(FragmentActivity activity)
        {
			activity.RunOnUiThread(() =>
			{
                ConnectionSupport.MakeToast(Resource.String.erroreonnullwz);
            });
		}

		public static void ErrorePermessi(FragmentActivity activity)
		{
			activity.RunOnUiThread(() =>
			{
				ConnectionSupport.MakeToast(Resource.String.erroreonpermissions);
			});
		}
	}
}

namespace LantaTec
{
	public partial class WizardImpiantoEsistenteViewHolder : RecyclerView.ViewHolder
	{
	}

	/// <summary>
	/// Holds the name and info text views of one row in the installation-choice dialog.
	/// </summary>
	public class WizardImpiantoDialogHolder : RecyclerView.ViewHolder
	{
		public TextView Nome { get; private set; }
		public TextView Info { get; private set; }

		public WizardImpiantoDialogHolder(View itemView) : base(itemView)
		{
			Nome = itemView.FindViewById<TextView>(Resource.Id.nometxt);
			Info = itemView.FindViewById<TextView>(Resource.Id.infotxt);
		}
	}
}
