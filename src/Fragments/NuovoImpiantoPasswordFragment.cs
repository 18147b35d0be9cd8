/*
 * Collects a name and password for a new plant of the chosen type, asks the server for a plant
 * code, then opens the confirmation screen. doCreaImpianto checks the password rules, the match
 * and the name, stopping at the first failure. It then shows the wait indicator and posts
 * CreateCode with a 500 ms delay. CreateCode runs GlobalValues.sendGetMessageToServer on the
 * thread pool with a setNewPlantCode command and parses the comma-separated reply. "OK,code" leads
 * to PaginaConfermaImpianto, which forwards the type id, name, image, code, password and any IP or
 * MAC address to NuovoImpiantoConfermaFragment.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Fragment.App;
using static AndroidX.RecyclerView.Widget.RecyclerView;


namespace LantaTec.Fragments
{
	public class NuovoImpiantoPasswordFragment : Fragment
	{

		// holds information of the selected item to be displayed.
		public string id_impianto;
		public string nome_impianto;
		public string immagine_impianto;


		private TextView txtNome;
		private TextView txtPassword;
		private TextView txtConfirmPassword;

		private ImageView imgImpianto;
		private InputMethodManager imm;

		/// <summary>
		/// Both stay null unless the constructor receives them. The confirmation screen shows its
		/// IoT button only when the MAC address is set.
		/// </summary>
		private string IPAddress;
		private string RNMacAddress;

        private lantatec_ios.ServiceClasses.EldaDex eldadex = new lantatec_ios.ServiceClasses.EldaDex();


        public NuovoImpiantoPasswordFragment(string _id_impianto, string _nome_impianto, string _immagine_impianto, string _IPAddress = null, string _RNMacAddress = null)
		{
			id_impianto = _id_impianto;
			nome_impianto = _nome_impianto;
			immagine_impianto = _immagine_impianto;
            RNMacAddress = _RNMacAddress;
            IPAddress = _IPAddress;
        }

		public override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
        {

            // Inflates with a null parent instead of using the supplied inflater and container, so
            // the layout's root layout parameters are not applied.
            View view = LayoutInflater.From(Activity).Inflate(Resource.Layout.NuovoImpiantoPasswordFragment, null);

            txtNome = view.FindViewById<TextView>(Resource.Id.nuovoimpianto_password_nome_textview);
            txtPassword = view.FindViewById<TextView>(Resource.Id.nuovoimpianto_password_password_textview);
            txtConfirmPassword = view.FindViewById<TextView>(Resource.Id.nuovoimpianto_password_confirm_password_textview);

            imgImpianto = view.FindViewById<ImageView>(Resource.Id.nuovoimpianto_password_credentials_impianto);
            //passa immagine nuovo impianto
            int resourceId = (int)typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Drawable).GetField(LantaTec.ServiceClasses.APPTheme.ImageThemed(immagine_impianto)).GetValue(null);
            imgImpianto.SetImageResource(resourceId);

            Button newImpiantoButton = view.FindViewById<Button>(Resource.Id.nuovoimpianto_password_confirm_button);
            newImpiantoButton.Click += (sender, e) =>
            {
                doCreaImpianto();
            };
            return view;
        }

        [Obsolete]
        public void doCreaImpianto()
        {
            GlobalValues.mainVC.DismissKeyboard();

            String password = txtPassword.Text.Trim();
            String confirmpassword = txtConfirmPassword.Text.Trim();
            // The signed-in username is what gets sent in the "email" field of the request.
            String email = GlobalValues.username;
            String nome = txtNome.Text.Trim();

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

            // errore username
            if (nome.Length <= 0)
            {
                ConnectionSupport.MakeToast(Resource.String.NUOVOACCOUNT_CONFERMA_ERROR1);
                return;
            }

            // The wait indicator is shown here and hidden in CreateCode's finally block, so it
            // spans the delay and the request.
            GlobalValues.ShowWait(GetString(Resource.String.common_wait));
            // A Handler created on the UI thread posts to the main looper, so CreateCode starts on
            // the UI thread about 500 ms later.
            var handler = new Android.OS.Handler();
            Action action = () =>
            {
                CreateCode(email, nome, password);
            };
            // delay action by delayMillis
            handler.PostDelayed(action, 500);
        }

        public async void CreateCode(string email, string nome, string password)
        {
            Dictionary<String, String> content = new Dictionary<string, string>();
            content.Add("command", "setNewPlantCode");
            content.Add("email", email);
            content.Add("plantType", id_impianto);
            content.Add("plantName", nome);
            content.Add("plantPassword", password);


            try
            {
                // 1000 millisecond : 1 second :: 5000 : 5 seconds
                var response = await System.Threading.Tasks.Task.Run(() => GlobalValues.sendGetMessageToServer(content, null, GlobalValues.remoteImpiantiAddUrl, 10000));

                if (response != null)
                {

                    String[] responseParts = response.Split(",");
                    // "OK,ABC123" yields code "ABC123". A lone "OK" or "OK,a,b" gets the generic
                    // error, and "KO,text" toasts the text.
                    if (responseParts[0] == "OK" && responseParts.Length == 2)
                    {
                        // The trimmed password travels with the code, so the confirmation screen
                        // can send it to the device.
                        PaginaConfermaImpianto(responseParts[1], password);
                    }
                    else if (responseParts[0] == "KO" && responseParts.Length > 1)
                    {
                        ConnectionSupport.MakeToast(responseParts[1]);
                    }
					else
					{
                        ConnectionSupport.MakeToast(Resource.String.MANAGE_ACCOUNT_NEW_PLANT_ERROR);
                    }
                }
            }
            catch (Exception)
            {
                ConnectionSupport.MakeToast(Resource.String.MANAGE_ACCOUNT_NEW_PLANT_ERROR);
            }
            finally
            {
                GlobalValues.HideWait();
            }
        }

        public void PaginaConfermaImpianto(String codice, String password)
        {
            FragmentTransaction fragTrans = this.FragmentManager.BeginTransaction();
            // Argument order puts id_impianto in the confirmation constructor's type slot and the
            // server code in its code slot.
            NuovoImpiantoConfermaFragment fragment = new NuovoImpiantoConfermaFragment(immagine_impianto, nome_impianto, id_impianto, codice, password, IPAddress, RNMacAddress);

            fragTrans.Replace(Resource.Id.content_frame, fragment);
            fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
            fragTrans.AddToBackStack(null);
            fragTrans.Commit();
        }

        /// <summary>
        /// Applies the same rules as the account form: at least six characters and no "&amp;" or
        /// "|".
        /// </summary>
        public bool isValidPassword(string password)
		{
			if (password.Length < 6 || password.IndexOf("&") >= 0 || password.IndexOf("|") >= 0)
			{
				return false;
			}
			return true;
		}

        /// <summary>
        /// Hashes the UTF-8 bytes and writes each byte as two lowercase hex digits, giving 64
        /// characters for any input, including an empty one.
        /// </summary>
        private static string ComputeSha256Hash(string rawData)
        {
            // Create a SHA256   
            using (SHA256 sha256Hash = SHA256.Create())
            {
                // ComputeHash - returns byte array  
                byte[] bytes = sha256Hash.ComputeHash(Encoding.UTF8.GetBytes(rawData));

                // Convert byte array to a string   
                StringBuilder builder = new StringBuilder();
                for (int i = 0; i < bytes.Length; i++)
                {
                    builder.Append(bytes[i].ToString("x2"));
                }
                return builder.ToString().ToLower();
            }
        }

        public override void OnResume()
		{
			base.OnResume();

			GlobalValues.mainVC.ShowBack(true);
			// Shows the back control and calls ShowNuovoImpianto, the same two calls
			// NuovoImpiantoFragment makes on resume.
			GlobalValues.mainVC.ShowNuovoImpianto();
		}
	}
}
