/*
 * Runs a five-screen wizard that sends new WiFi router credentials to a mesh of IoT devices over
 * the eldadex link and saves the result in the IoT address book. STEP walks the screens in IOTView
 * order: GoToNextStep calls AlgoritmoNext, which calls Step, and Step hides every panel and shows
 * one. On the access-point screen, timerTentativo sends a presence check, and the reply handler
 * either enables Next or shows a failure. From the SSID screen, Configura asks for the device list
 * (after a root-node check when several devices are chosen), then runs a credential check. It then
 * queues one router-change message per device and sends them one at a time, using
 * timerConfigurazione and the RouterChange replies, until the final screen. The Par* fields, the
 * attempt counters, lastIOTCommand and the timers are shared between UI handlers, timer callbacks
 * and eldadex events, so view changes are posted through Activity.RunOnUiThread.
 */
using System;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Util;
using System.Linq;
using lantatec_ios.ServiceClasses;
using System.Collections.Generic;
using static AVEbusSharp.AVEDominaPlus;
using System.Threading.Tasks;
using Android.Text;
using System.Timers;
using System.Threading;
using Android.Provider;
using AndroidX.AppCompat.App;
using LantaTec.ServiceClasses;
using System.Globalization;
using AndroidX.Fragment.App;
using Microsoft.Maui.Networking;
using Android.Content.PM;
using AndroidX.Core.Content;

namespace LantaTec.Fragments
{
    /// <summary>
    /// Timer callbacks and eldadex events arrive off the UI thread. Step, StatoAccessPoint and the
    /// error helpers therefore post their view work to the activity's UI thread.
    /// </summary>
    public class WizardRouterIOT : AndroidX.Fragment.App.Fragment 
    {
        /// <summary>
        /// lastIOTCommand holds VerifyTEMP_RC or VerifyRN while a presence check is being retried.
        /// tentativo_Enlapsed uses it to pick the command to repeat, and DeviceNonTrovato uses it
        /// to pick the error to show.
        /// </summary>
        public enum IOTCommand
        {
            Connect = 1,
            Disconnect = 2,
            VerifyTEMP_RC = 3,			/// verifica se esiste un RC con il sostituto Temp per il router
			VerifyRN = 4,
            DeviceList = 5,
            ConfirmList = 6,			/// senza questo comando la lista dei device tramite Wifi si blosca.
			Pong = 7,
            DeviceReset = 8,
			CredentialCheck = 9

		}
		
		/// <summary>
		/// The numeric values are the STEP values, so the member order is the screen order
		/// GoToNextStep follows. A STEP outside 0–4 matches no case in AlgoritmoNext, and the
		/// current screen stays shown.
		/// </summary>
		public enum IOTView
		{
			ViewBegin = 0,
			ViewAPInit = 1,
			ViewAPEnd = 2,
			ViewSSID = 3,
			ViewFinal = 4
		}

        /// <summary>
        /// All commands use this one object: it connects, builds messages with dominaPlus, sends
        /// them and raises the reply events that OnCreateView subscribes to.
        /// </summary>
        lantatec_ios.ServiceClasses.EldaDex eldadex = new lantatec_ios.ServiceClasses.EldaDex();

        /// <summary>
        /// The installation record being configured. SaveImpianto writes the new SSID and password
        /// from it into the address book, and btnVerifyFinal looks the installation up by its
        /// RNMac.
        /// </summary>
        private deviceInfoIOT deviceEsistente;
        /// <summary>
        /// Step sets this to false on every screen change and back to true only for ViewBegin and
        /// ViewFinal.
        /// </summary>
        public bool canClose;

        private Android.Widget.RelativeLayout viewBegin;
		private Android.Widget.RelativeLayout viewAPInit;
		private Android.Widget.RelativeLayout viewAPEnd;
		private Android.Widget.RelativeLayout viewSSID;
		private Android.Widget.RelativeLayout viewFinal;
		private Android.Widget.TextView lblTitolo;
		private Android.Widget.TextView lblSingoloDevice;
		private Android.Widget.TextView lblProgrammazione;
		private Android.Widget.TextView lblProgrammazioneEnd;
		private Android.Widget.TextView lblFinalError;	/// se da un errore predispone l'impianto in base
		private Android.Widget.EditText txtSSID;
		private Android.Widget.EditText txtPWD;
		private Android.Widget.EditText txtPWDConfirm;
		private Android.Widget.Button btnVerifyAP;
		private Android.Widget.Button btnWIFINext;
		private Android.Widget.LinearLayout viewAPStatus;
        private AndroidX.AppCompat.App.AlertDialog dialogWifiSelectedSSID; /// selezione del router da pulsante 

        //
        private int MAX_TENTATIVI_CONNECT = 2;
        /// <summary>
        /// With 2, a failed VerifyTEMP_RC raises the counter to 1, which is below 2, so
        /// timerTentativo runs again; a second failure raises it to 2 and DeviceNonTrovato is
        /// shown, giving two attempts in all.
        /// </summary>
        private int MAX_TENTATIVI_VERIFY = 2;
        /// <summary>
        /// Interval of timerTentativo in milliseconds; each attempt, the first one included, is
        /// sent this long after the timer is started.
        /// </summary>
        private int INTERVALLO_TENTATIVI = 2000;				// 2 sec

		/// <summary>
		/// Copied from deviceEsistente.HasRouter in the constructor; it picks the wording of the
		/// begin, AP and final texts.
		/// </summary>
		private bool ParCambioRouter = true;
		/// <summary>
		/// Set by the Yes/No buttons of the begin screen. When true, Configura first checks for the
		/// root node before asking for the device list.
		/// </summary>
		private bool ParPiuDispositivi;
		/// <summary>
		/// Firmware version of the WiFi entry, parsed as hex from the device list; Comandi compares
		/// it with MIN_IOT_FW_CREDENTIAL_CHECK to decide whether to send the credential check. It
		/// keeps its previous value (0 at start) if no WiFi entry arrives.
		/// </summary>
		private int ParFwAP;
        /// <summary>
        /// One entry per device from the device list: Item1 is the mesh type as reported, Item2 is
        /// created false, Item3 is the progress text, Item4 is the percentage, Item5 is the
        /// ready-made router-change message, and Item6 is the device descriptor.
        /// </summary>
        private List<Tuple<MeshDevice, bool, string, int, byte[], lantatec_ios.ServiceClasses.IoTDevice>> ParArrCommand = new List<Tuple<MeshDevice, bool, string, int, byte[], lantatec_ios.ServiceClasses.IoTDevice>>();
        /// <summary>
        /// The same entries, ordered Node, Rn, WiFi by AttivaProgrammazione.
        /// configurazione_Enlapsed sends and removes them from the front, so whatever is left is
        /// what DeviceReset targets.
        /// </summary>
        private List<Tuple<MeshDevice, bool, string, int, byte[], lantatec_ios.ServiceClasses.IoTDevice>> ParArrCommandOrdered = new List<Tuple<MeshDevice, bool, string, int, byte[], lantatec_ios.ServiceClasses.IoTDevice>>();
		/// <summary>
		/// Mesh type and MAC of each device whose RouterChange reply had result false; the final
		/// screen lists these MACs.
		/// </summary>
		private List<Tuple<MeshDevice, string>> ParErrorCommand = new List<Tuple<MeshDevice, string>>();
        /// <summary>
        /// MAC of the access point that answered the presence check, trimmed, shown in parentheses
        /// on the status panel.
        /// </summary>
        private string ParAPID = "";
		private string ParSSID = "";
		private string ParPWD = "";
		/// <summary>
		/// Starts at -1 so the GoToNextStep at the end of OnCreateView yields 0, the begin screen.
		/// </summary>
		private int STEP = -1;

		/// <summary>
		/// Attempt counter and limit used by NuovoTentativo. The Verify button resets both; a
		/// connection failure in Comandi resets only the limit.
		/// </summary>
		public int num_tentativo_corrente = 0;
        public int num_tentativo_massimo = 0;
        private IOTCommand lastIOTCommand = 0;
        /// <summary>
        /// Created in OnCreateView. Each Elapsed handler except sendPong_Enlapsed stops its own
        /// timer first, so those timers act as one-shot delays that callers restart. timerPong
        /// keeps firing until Disconnetti or Step stops it.
        /// </summary>
        public System.Timers.Timer timerTentativo;
		public System.Timers.Timer timerConfigurazione; // setta su 4
        public System.Timers.Timer timerPong; // setta su 20
        
		public System.Timers.Timer timerListaDispositivi; // attesa prima di fzra la chiusura per mancato ultimo pacchetto
        public System.Timers.Timer timerCheckCredentials; // attesa risposta da iot folowwing

        /// <summary>
        /// HasRouter is copied here only once, while Step reads deviceEsistente.HasRouter each time
        /// it sets the title.
        /// </summary>
        public WizardRouterIOT(deviceInfoIOT device)
        {
            deviceEsistente = device;
            ParCambioRouter = deviceEsistente.HasRouter;
        }

        public override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// Disconnetti runs on a pool thread after the view is gone; it also stops timerPong.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            // The timers stop with the view, so none fires after the wizard is left.
            timerTentativo.Stop();
            timerConfigurazione.Stop();
            timerListaDispositivi.Stop();
            timerCheckCredentials.Stop();
            Task.Run(() =>
            {
                Disconnetti();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// The eldadex handlers are attached here, before any command can be sent. Each panel's
        /// buttons are then wired, the timers are created, and GoToNextStep shows the begin screen.
        /// </summary>
        public override View? OnCreateView(LayoutInflater inflater, ViewGroup? container, Bundle? savedInstanceState)
        {
            eldadex.dominaPlus.MessageReceived_iot_VerifyPresenceOf += myMessageReceived_iot_VerifyPresenceOf;
            eldadex.dominaPlus.MessageReceived_iot_GetDeviceListPartialAnswer += myMessageReceived_iot_GetDeviceListPartialAnswer;
            eldadex.dominaPlus.MessageReceived_iot_RouterChange += myMessageReceived_iot_RouterChange;
			eldadex.dominaPlus.MessageReceived_iot_CredentialsCheck += myMessageReceived_iot_CredentialCheck;
            eldadex.Handler_SocketMuto += myMessageReceived_iot_SocketMuto;

            View view = inflater.Inflate(Resource.Layout.WizardRouterIOT, container, false);

            /// VIEW BEGIN
            lblTitolo = view.FindViewById<TextView>(Resource.Id.includeTitolo);
			viewBegin = view.FindViewById<RelativeLayout>(Resource.Id.layoutBegin);
			lblSingoloDevice = viewBegin.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze);
			Android.Widget.Button btnViewBeginNo = viewBegin.FindViewById<Button>(Resource.Id.btnViewBeginNo);
			// No keeps single-device mode, so Configura later skips the root-node check.
			btnViewBeginNo.Click += (sender, e) =>
			{
                ParPiuDispositivi = false;
				GoToNextStep();
			};
			Android.Widget.Button btnViewBeginYes = viewBegin.FindViewById<Button>(Resource.Id.btnViewBeginYes);
			// Yes selects several devices; Configura will verify the root node before listing
			// devices.
			btnViewBeginYes.Click += (sender, e) =>
            {
                ParPiuDispositivi = true;
				GoToNextStep();
			};

            /// VIEW INIT
            viewAPInit = view.FindViewById<RelativeLayout>(Resource.Id.layoutAPInit);
			lblProgrammazione = viewAPInit.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze);
			Android.Widget.Button btnViewProgrammazioneNo = viewAPInit.FindViewById<Button>(Resource.Id.btnViewProgrammazioneNo);
			// Only advances to ViewAPEnd; Step(ViewAPInit) has already reset the credentials,
			// queues and status panel.
			btnViewProgrammazioneNo.Click += (sender, e) =>
            {
                GoToNextStep();
            };

			/// VIEW WIFI END
			viewAPEnd = view.FindViewById<RelativeLayout>(Resource.Id.layoutAPEnd);
			lblProgrammazioneEnd = viewAPEnd.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze2);
			btnVerifyAP = viewAPEnd.FindViewById<Button>(Resource.Id.btnViewProgrammazioneVerifica);
			// The check is refused unless the phone has a WiFi connection profile. Otherwise, on a
			// pool thread, it disconnects, resets the counters and starts timerTentativo, so the
			// first VerifyTEMP_RC goes out 2 s later. The result reaches StatoAccessPoint either
			// through the presence reply or through DeviceNonTrovato.
			btnVerifyAP.Click += (sender, e) =>
            {
                IEnumerable<ConnectionProfile> profiles = Connectivity.ConnectionProfiles;
                if (!profiles.Contains(ConnectionProfile.WiFi))
                {
                    ErroreWiFi(Activity);
                    return;
                }


                GlobalValues.ShowWait(Resources.GetString(Resource.String.iot_rilevazioneaccesspoint));
                Task.Run(() =>
                {
                    Disconnetti();
					num_tentativo_corrente = 0;
					num_tentativo_massimo = MAX_TENTATIVI_VERIFY;
					lastIOTCommand = IOTCommand.VerifyTEMP_RC;
					timerTentativo.Start();
				}).ConfigureAwait(false);
			};
			viewAPStatus = viewAPEnd.FindViewById<LinearLayout>(Resource.Id.layoutLook);
			Android.Widget.Button buttonAP = viewAPEnd.FindViewById<Button>(Resource.Id.btnViewProgrammazioneWifi);
			buttonAP.Click += (sender, e) =>
            {
				// Opens the system WiFi settings so the phone can be joined to the device's access
				// point before verifying.
				Activity.StartActivity(new Intent(Android.Provider.Settings.ActionWifiSettings));
			};

            btnWIFINext = viewAPEnd.FindViewById<Button>(Resource.Id.btnWIFINext);
			btnWIFINext.Click += (sender, e) =>
            {
                // The Tag is "True" only after StatoAccessPoint(true, ...); ViewAPInit clears it,
                // so Next does nothing until an access point has answered.
                if ((string)btnWIFINext.Tag == "True")
				{
					GoToNextStep();
				}
			};

			/// VIEW SSID 
			viewSSID = view.FindViewById<RelativeLayout>(Resource.Id.layoutViewSSID);
			txtSSID = viewSSID.FindViewById<EditText>(Resource.Id.txtSSID);
			txtPWD = viewSSID.FindViewById<EditText>(Resource.Id.txtPWD);
			txtPWDConfirm = viewSSID.FindViewById<EditText>(Resource.Id.txtPWDConfirm);

			Android.Widget.Button btnPWD = viewSSID.FindViewById<Button>(Resource.Id.btnSSIDPWD);
			// The Tag holds the eye toggle's state and is handed to
			// WizardIOTSupport.EyePasswordClicked together with the matching field.
			btnPWD.Tag = 0; // 0 = invisibile 1 = visibile

			Android.Widget.Button btnPWDConfirm = viewSSID.FindViewById<Button>(Resource.Id.btnSSIDPWDConfirm);
			btnPWDConfirm.Tag = 0; // 0 = invisibile 1 = visibile

			btnPWD.Click += (sender, e) => { WizardIOTSupport.EyePasswordClicked(btnPWD, txtPWD); };
			btnPWDConfirm.Click += (sender, e) => { WizardIOTSupport.EyePasswordClicked(btnPWDConfirm, txtPWDConfirm); };
			
			Android.Widget.Button btnScan = viewSSID.FindViewById<Button>(Resource.Id.btnViewSSIDList);
			btnScan.Click += (sender, e) =>
            {
                // Android returns WiFi scan results only with fine-location permission, so the
                // list is not opened without it.
                if (ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
				{
                    WizardIOTSupport.ErrorePermessi(Activity);
					return;
				}

				// The list comes from NetworkLocation.Utility.Wifi; when it is null or empty the
				// user is told no networks were found.
				if (NetworkLocation.Utility.Wifi.WiFiNetworks != null && NetworkLocation.Utility.Wifi.WiFiNetworks.Count > 0)
				{
					DisplayWifiSSID();
				}
				else
				{
                    WizardIOTSupport.ErroreWifiNonTrovate(Activity);	
                }
			};

			Android.Widget.Button buttonSSIDContinua = (Android.Widget.Button)viewSSID.FindViewById(Resource.Id.btnViewSSIDContinua);
			buttonSSIDContinua.Click += (sender, e) =>
			{
				// The checks run in order and stop at the first failure: SSID length 1–32,
				// password length 8–64 (the usual WiFi limits, counted here in characters after
				// trimming), reserved name, then confirmation match. For example, "  home  "
				// becomes "home" with length 4, and a 7-character password is rejected.
				ParSSID = txtSSID.Text.Trim();
				ParPWD = txtPWD.Text.Trim();

				if (ParSSID.Length <= 0 || ParSSID.Length > 32)
				{
					ConnectionSupport.MakeToast(Resource.String.iot_credenziali_nessidpwd);
					return;
				}
				if (ParPWD.Length < 8 || ParPWD.Length > 64)
				{
					ConnectionSupport.MakeToast(Resource.String.iot_credenziali_formatopwd);
					return;
				}
				// The reserved-name check compares the trimmed text, lowercased.
				if (ParSSID.ToLower() == "eldadex")
				{
					ConnectionSupport.MakeToast(Resource.String.iot_credenziali_nomeriservato);
					return;
				}
				// The confirmation field is trimmed too, so copies that differ only in outer
				// spaces still match.
				if (ParPWD != txtPWDConfirm.Text.Trim())
				{
					ConnectionSupport.MakeToast(Resource.String.iot_credenziali_nomatchpwd);
					return;
				}

				GlobalValues.mainVC.DismissKeyboard();
				// ParSSID and ParPWD must be set before Configura, because each router-change
				// message is built from them when the device list arrives.
				Configura();
			};

			/// VIEW FINALE
			viewFinal = view.FindViewById<RelativeLayout>(Resource.Id.layoutViewFinal);
			lblFinalError = viewFinal.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze1);
			Android.Widget.Button btnViewFinaleNo = viewFinal.FindViewById<Button>(Resource.Id.btnViewProgrammazioneContinua);
			// Leaves the wizard by clearing the back stack.
			btnViewFinaleNo.Click += (sender, e) =>
            {
                GlobalValues.mainVC.ClearBackStack();
			};
			Android.Widget.Button btnViewFinaleWifi = viewFinal.FindViewById<Button>(Resource.Id.btnViewFinalWifi);
			btnViewFinaleWifi.Click += (sender, e) =>
            {
				Activity.StartActivity(new Intent(Android.Provider.Settings.ActionWifiSettings));
            };	
			Android.Widget.Button btnVerifyFinal = viewFinal.FindViewById<Button>(Resource.Id.btnViewFinalVerifica);
			// Looks up the installation by RNMac on a dedicated thread. If it is found, its IP is
			// stored and saved, and a confirmation dialog is shown; otherwise lblFinalError is
			// made visible.
			btnVerifyFinal.Click += (sender, e) =>
            {
                Activity.RunOnUiThread(new Action(() =>
            	{
					GlobalValues.ShowWait(Resources.GetString(Resource.String.iot_impiantoispezionato));
				}));

                Thread thread = new Thread(delegate () {
                    UDPReponse impianto = EldaDex.findImpianto(deviceEsistente.RNMac);
                    if (impianto != null)
                    {
                        // IpAddress is set before SaveImpianto so the stored record carries the
                        // address found.
                        deviceEsistente.IpAddress = impianto.ip_address.TrimEnd();
                        SaveImpianto();
						WizardIOTSupport.setIPAddressByType(impianto.ip_address, Activity);

						Activity.RunOnUiThread(new Action(() =>
						{
							GlobalValues.HideWait();
							WizardIOTSupport.DisplayDialogConfirmImpianto(impianto, Activity, Activity);
						}));
					}
					else
                    {
                        Activity.RunOnUiThread(new Action(() =>
                        {
                            lblFinalError.Visibility = ViewStates.Visible; /// "Impianto da confermare o non ancora connesso alla rete WiFi."
							GlobalValues.HideWait();
						}));
                    }
				});

				thread.Start();
			};

             ///// TIMER
            timerTentativo = new System.Timers.Timer();
			timerTentativo.Interval = INTERVALLO_TENTATIVI;
			timerTentativo.Elapsed += tentativo_Enlapsed;

			timerConfigurazione = new System.Timers.Timer();
			// Pause in milliseconds before each router-change message; RouterChange replies
			// restart it, so messages are spaced at least 4 s apart.
			timerConfigurazione.Interval = 4000;
			timerConfigurazione.Elapsed += configurazione_Enlapsed;

			timerPong = new System.Timers.Timer();
			// Sends a Pong every 20 s for as long as it runs.
			timerPong.Interval = 20000;
			timerPong.Elapsed += sendPong_Enlapsed;

			timerListaDispositivi = new System.Timers.Timer();
			// Fallback: if the list's Finish part has not arrived 20 s after the request, the wait
			// indicator is hidden; nothing else follows.
			timerListaDispositivi.Interval = 20000; 
			timerListaDispositivi.Elapsed += listadispositivi_Enlapsed;

			timerCheckCredentials = new System.Timers.Timer();
			// Waits 20 s for the credential-check reply before showing the generic credential
			// error.
			timerCheckCredentials.Interval = 20000;
			timerCheckCredentials.Elapsed += checkCredentials_Enlapsed;

            ///
            GoToNextStep();

			///
			return view;
        }

        #region timers 

        /// <summary>
        /// Repeats only the two presence checks; any other lastIOTCommand is ignored, so the retry
        /// path ends for those commands.
        /// </summary>
        protected void tentativo_Enlapsed(System.Object sender, ElapsedEventArgs e)
        {
			Console.WriteLine("TENTATIVO: " + lastIOTCommand);

			timerTentativo.Stop();
            if (lastIOTCommand == IOTCommand.VerifyTEMP_RC)
			{
				Comandi(IOTCommand.VerifyTEMP_RC);
			}
            else if (lastIOTCommand == IOTCommand.VerifyRN)
            {
				Comandi(IOTCommand.VerifyRN);
			}
		}
        /// <summary>
        /// Sends the head of the ordered queue: it shows that entry's text and percentage, sends
        /// its bytes and removes it. The next send waits for the RouterChange reply to restart the
        /// timer. With an empty queue it only turns off the silent-socket watch.
        /// </summary>
        protected void configurazione_Enlapsed(System.Object sender, ElapsedEventArgs e)
        {
			Console.WriteLine("LANCIA COMANDO CONFIG: " + ParArrCommandOrdered.Count);

			timerConfigurazione.Stop();
            if (ParArrCommandOrdered.Count > 0)
            {
                GlobalValues.WaitingMessage(ParArrCommandOrdered[0].Item3, ParArrCommandOrdered[0].Item4);

                eldadex.CallEvent(ParArrCommandOrdered[0].Item5);
				ParArrCommandOrdered.RemoveAt(0);
			}
            else eldadex.EnableCheckMuto(false);
		}
		/// <summary>
		/// Goes through Comandi, so a failed ConnectEvent here also enters the retry path.
		/// </summary>
		protected void sendPong_Enlapsed(System.Object sender, ElapsedEventArgs e)
		{
			Console.WriteLine("PONG");
			Comandi(IOTCommand.Pong);
		}
        /// <summary>
        /// Stops itself and hides the wait only; no later step starts from here.
        /// </summary>
        protected void listadispositivi_Enlapsed(System.Object sender, ElapsedEventArgs e)
        {
			Console.WriteLine("forza chiusura lista dispositivi waiting");
			timerListaDispositivi.Stop();
            GlobalValues.HideWait();
		}
		/// <summary>
		/// ErroreSSIDPassword also turns off the silent-socket watch, leaving the user on the SSID
		/// screen to try again.
		/// </summary>
		protected void checkCredentials_Enlapsed(System.Object sender, ElapsedEventArgs e)
		{
			Console.WriteLine("forza chiusura ricerca credenziali");
			timerCheckCredentials.Stop();
            ErroreSSIDPassword(Activity, Resource.String.iot_credenziali_errore_generico);
		}
		#endregion

		#region comandi

		/// <summary>
		/// Every command first calls ConnectEvent. If that fails, the link is dropped, the limit
		/// becomes MAX_TENTATIVI_CONNECT and NuovoTentativo schedules a retry. That retry repeats
		/// lastIOTCommand, not comando, and tentativo_Enlapsed repeats only the two presence
		/// checks.
		/// </summary>
		public void Comandi(IOTCommand comando) 
        {
			Console.WriteLine("ATTIVAZIONE COMANDO: " + comando);

			if (!eldadex.ConnectEvent(null))
			{
				Disconnetti();

				num_tentativo_massimo = MAX_TENTATIVI_CONNECT;
				NuovoTentativo();

				return;
			}
			
			switch (comando)
			{
				case IOTCommand.Disconnect:
					Console.WriteLine("Disconnessione");
					eldadex.Disconnect();
                    break;

				case IOTCommand.VerifyTEMP_RC:
					Console.WriteLine("Verifica TEMP_RC");

					// A failed send counts as a failed attempt; a successful send waits for
					// myMessageReceived_iot_VerifyPresenceOf.
					if (!eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.RcTemp)))
					{
						NuovoTentativo();
                        return; 
					}
					break;


                case IOTCommand.VerifyRN:
					Console.WriteLine("Verifica VerifyRN");
                    if (!eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.Rn)))
					{
						NuovoTentativo();
                        return;
					}
					break;

				// The fallback timer starts before the request so that it covers the whole list
				// exchange; if the send fails, it is stopped and the wait hidden.
				case IOTCommand.DeviceList:
					Console.WriteLine("DEVICE LIST");
					timerListaDispositivi.Start();

					if (!eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_GetDeviceList()))
					{
						timerListaDispositivi.Stop();
						GlobalValues.HideWait();

						return;
					}
					break;

                case IOTCommand.Pong:
					Console.WriteLine("PONG");
					// Keep-alive message; the send result is not checked.
					eldadex.CallEvent(eldadex.dominaPlus.EncapsulateMessage("PONG"));
					break;

				case IOTCommand.DeviceReset:
                    // Resets every device still queued in ParArrCommandOrdered. Entries already
                    // sent were removed by configurazione_Enlapsed and are not reset here.
                    for (int i = 0; i < ParArrCommandOrdered.Count; i++ ) 
                    {
                        eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_DeviceReset(ParArrCommandOrdered[i].Item6.Mac));
                    }
                    break;
				case IOTCommand.CredentialCheck:
					Console.WriteLine("CREDENTIAL CHECK");

					///	solo firmware iot > 89
					if (ParFwAP < GlobalValues.MIN_IOT_FW_CREDENTIAL_CHECK)
                    {
                        AttivaProgrammazione();
                        break;
                    }

					eldadex.EnableCheckMuto(false);
					timerCheckCredentials.Start();

					GlobalValues.ShowWait(Resources.GetString(Resource.String.iot_credenziali_attesarisposta));

					eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_CredentialsCheck(ParSSID, ParPWD));
					break;
			} 
		}

        #endregion

        #region navigation

        /// <summary>
        /// There is no upper bound; past ViewFinal, AlgoritmoNext finds no case and nothing changes
        /// on screen.
        /// </summary>
        public void GoToNextStep()
        {
            STEP++;
            AlgoritmoNext(STEP); 
        }
		
		/// <summary>
		/// Clamped at 0, so stepping back from the begin screen shows it again.
		/// </summary>
		public void GotoPrevStep()
		{
			STEP--;
            if (STEP < 0)
				STEP = 0;

			AlgoritmoNext(STEP);
		}
		#endregion

		#region utils

		/// verifica se o meno deve visualizzare una view particolare
		public void Step(int step_attuale)
        {
            Activity.RunOnUiThread(new Action(() =>
            {
				///rimuovo tutte le view //
				viewBegin.Visibility = ViewStates.Gone;
				viewAPInit.Visibility = ViewStates.Gone;
				viewAPEnd.Visibility = ViewStates.Gone;
				viewSSID.Visibility = ViewStates.Gone;
				viewFinal.Visibility = ViewStates.Gone;

                if (deviceEsistente.HasRouter)
					lblTitolo.Text = Resources.GetString(Resource.String.iot_titolorouter); /// "Modifica Router";
                else 
                    lblTitolo.Text = Resources.GetString(Resource.String.iot_titolonewrouter); /// "Settaggio Router";

                lblFinalError.Visibility = ViewStates.Gone;

				canClose = false;

				switch (step_attuale)
                {
                    case (int)IOTView.ViewBegin:	/// VIEW BEGIN

						// Stops the keep-alive and drops the link, so a new run starts without an
						// open connection.
						timerPong.Stop();
						Disconnetti();

						string avvertenza0 = ""; 
						if (ParCambioRouter)
						    avvertenza0 = string.Format(Resources.GetString(Resource.String.iot_stringprepare0_ottenere));
							else 
                                avvertenza0 = string.Format(Resources.GetString(Resource.String.iot_stringprepare0_ottenere));

						// applyStringColor swaps the highlight placeholder for the theme colour
						// before the HTML is parsed.
						avvertenza0 = applyStringColor(avvertenza0);
						lblSingoloDevice.SetText(Html.FromHtml(avvertenza0), TextView.BufferType.Spannable);

						canClose = true;
						viewBegin.Visibility = ViewStates.Visible;
						break;

					case (int)IOTView.ViewAPInit:	 /// VIEW INIZIALE 1

						timerPong.Stop();
						Disconnetti();

						// Clears the credentials, the AP MAC, all three command lists, the status
						// panel and the Next tag, so returning here restarts the configuration.
						ParSSID = "";
						ParPWD = "";
						ParAPID = "";
						viewAPStatus.Visibility = ViewStates.Gone;
						btnVerifyAP.Visibility = ViewStates.Visible;
						ParArrCommand.Clear();
						ParArrCommandOrdered.Clear();
						ParErrorCommand.Clear();
						btnWIFINext.Tag = "";
						SetNextButtonColor(btnWIFINext);
					
						string avvertenza1 = "";

						if (ParCambioRouter)
						{
                            if (ParPiuDispositivi)
                                avvertenza1 = string.Format(Resources.GetString(Resource.String.iot_stringprepare1_programma_conrouter));
							else 
                                avvertenza1 = string.Format(Resources.GetString(Resource.String.iot_stringprepare1_programma_conrouter_singledevice));
						}
						else
						{
			                if (ParPiuDispositivi)
                                avvertenza1 = string.Format(Resources.GetString(Resource.String.iot_stringprepare1_programma_senza_router_alldevice));
							else 
                                avvertenza1 = string.Format(Resources.GetString(Resource.String.iot_stringprepare1_programma_senza_router_singledevice));

						}

						avvertenza1 = applyStringColor(avvertenza1);
						lblProgrammazione.SetText(Html.FromHtml(avvertenza1), TextView.BufferType.Spannable);

						viewAPInit.Visibility = ViewStates.Visible;
						break;

					case (int)IOTView.ViewAPEnd:	 /// VIEW INIZIALE 2
					
						string avvertenza2 = "";
						if (ParCambioRouter)
						{
							if (ParPiuDispositivi)
								avvertenza2 = string.Format(Resources.GetString(Resource.String.iot_stringprepare2_programma_conrouter));
							else
								avvertenza2 = string.Format(Resources.GetString(Resource.String.iot_stringprepare2_programma_conrouter_singledevice));
						}
						else
						{
							if (ParPiuDispositivi)
								avvertenza2 = string.Format(Resources.GetString(Resource.String.iot_stringprepare2_programma_senza_router_alldevice));
							else
								avvertenza2 = string.Format(Resources.GetString(Resource.String.iot_stringprepare2_programma_senza_router_singledevice));
						}

						// When the installation already has an SSID, %1$s is replaced with it. For
						// example, Ssid "home" turns the text into one naming "home"; the result
						// is then appended to the chosen paragraph.
						string networkdefault = string.Format(Resources.GetString(Resource.String.iot_stringprepare2_nessidimpostabile));
						if (deviceEsistente.Ssid != null && deviceEsistente.Ssid.Length > 0)
						{
							networkdefault = string.Format(Resources.GetString(Resource.String.iot_stringprepare2_ssidimpostabile));
							networkdefault = networkdefault.Replace("%1$s", deviceEsistente.Ssid);
						}
						avvertenza2 += networkdefault;

						avvertenza2 = applyStringColor(avvertenza2);
						lblProgrammazioneEnd.SetText(Html.FromHtml(avvertenza2), TextView.BufferType.Spannable);

						viewAPEnd.Visibility = ViewStates.Visible;
						break;

					case (int)IOTView.ViewSSID:		/// VIEW INSERIMENTO SSID 
						
						TextView textViewSSID = viewSSID.FindViewById<TextView>(Resource.Id.textView_SelezionaRouter);
						ImageView imageViewWifi = viewSSID.FindViewById<ImageView>(Resource.Id.imageViewWifi);

                        // The fields are emptied each time the screen is shown, so stale
                        // credentials are never reused.
                        txtSSID.Text = "";
						txtPWD.Text = "";
						txtPWDConfirm.Text = "";
						textViewSSID.SetText(Resource.String.wifi_nomewifi);
						TypedValue attributeInverse = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.OutfitColorInverse);
						imageViewWifi.SetImageResource(attributeInverse.ResourceId);

						viewSSID.Visibility = ViewStates.Visible;
						break;
					case (int)IOTView.ViewFinal	:	/// VIEW FINALE

						// Reaching this screen means the queue has been sent. The keep-alive
						// stops, the installation is saved with ParSSID and ParPWD, and the
						// silent-socket watch is switched off.
						timerPong.Stop();
						SaveImpianto();

						eldadex.EnableCheckMuto(false);
						canClose = true;
						TextView textViewFinal = viewFinal.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze);

						string avvertenzaFinal = string.Format(Resources.GetString(Resource.String.iot_stringconclusione));
						if (ParCambioRouter)
							avvertenzaFinal = string.Format(Resources.GetString(Resource.String.iot_stringconclusione));	/// Configurazione conclusa. L'impianto si è connesso con il nuovo SSID di %1$s								
						// The SSID is inserted with quotes; for example, home becomes "home"
						// inside the sentence.
						avvertenzaFinal = avvertenzaFinal.Replace("%1$s", "\"" + ParSSID + "\"");

						string errorString = string.Format(Resources.GetString(Resource.String.iot_stringdeviceprogramming));
						// Failed device MACs are joined with ", " after the error heading; for two
						// failures A and B the text ends "A, B".
						if (ParErrorCommand.Count > 0)
						{
							for (int i = 0; i < ParErrorCommand.Count; i++)
							{
								errorString += (i == 0 ? "" : ", ") + ParErrorCommand[i].Item2;
							}

							avvertenzaFinal += errorString;
						}

						avvertenzaFinal = applyStringColor(avvertenzaFinal);
						textViewFinal.SetText(Html.FromHtml(avvertenzaFinal), TextView.BufferType.Spannable);

                        // Both placeholders receive the SSID. The label stays hidden until
                        // btnVerifyFinal fails to find the installation.
                        string avvertenzaFinal2 = Resources.GetString(Resource.String.iot_pannellodaconfigurare).Replace("%1$s", ParSSID).Replace("%2$s", ParSSID);
						lblFinalError.Text = avvertenzaFinal2;
						lblFinalError.Visibility = ViewStates.Gone;
						viewFinal.Visibility = ViewStates.Visible;
						break;
				}
			}));
		}

        /// <summary>
        /// Every literal "string_highlight" is replaced with the theme's OutfitColor string, so
        /// texts can carry HTML colour markup that follows the theme.
        /// </summary>
        private string applyStringColor(string blueString)
        {
			TypedValue attribute = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.OutfitColor);
			return blueString.Replace(@"string_highlight", attribute.String.ToString());
		}

		/// <summary>
		/// STEP is overwritten with the argument first, so a caller can jump to any screen; values
		/// outside 0–4 do nothing.
		/// </summary>
		private void AlgoritmoNext(int step_attuale)
        {
            STEP = step_attuale;
            switch (STEP)
            {
				case (int)IOTView.ViewBegin:	/// VIEW BEGIN
					{
                        Step((int)IOTView.ViewBegin);

                        break;
                    }
				case (int)IOTView.ViewAPInit:	/// VIEW  WIFI INIZIAL 1
					{
                        Step((int)IOTView.ViewAPInit);
                        break;
                    }
				case (int)IOTView.ViewAPEnd:	/// VIEW	WIFI INIZIAL 2
                    {
                        Step((int)IOTView.ViewAPEnd);
                        break;
                    }
				case (int)IOTView.ViewSSID:		/// VIEW INSERIMENTO SSID 
                    {
                        Step((int)IOTView.ViewSSID);
                        break;
                    }
				case (int)IOTView.ViewFinal:	/// VIEW FINALE
                    {
						Step((int)IOTView.ViewFinal);
						break;
                    }
            }
        }

        /// <summary>
        /// On failure the message depends on which argument is set: ip_address first, then
        /// MACAddress, then neither. Callers in this class pass ip_address as null. The Tag is set
        /// to trovato.ToString(), "True" or "False", which btnWIFINext compares against.
        /// </summary>
        public void StatoAccessPoint(bool trovato, string MACAddress, List<string> ip_address)
        {
            Activity.RunOnUiThread(new Action(() =>
            {
                viewAPStatus.Visibility = ViewStates.Visible;
                btnVerifyAP.Visibility = ViewStates.Gone;

                TextView textViewLine1 = viewAPStatus.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze3);
                TextView textViewLine2 = viewAPStatus.FindViewById<TextView>(Resource.Id.txtLabelAvvertenze4);
                LinearLayout layoutLook = viewAPStatus.FindViewById<LinearLayout>(Resource.Id.layoutLook);
                if (trovato)
                {
					TypedValue attribute = APPTheme.GetProperty(Activity, Resource.Attribute.OutfitColorPass);
					textViewLine1.SetTextColor(Android.Graphics.Color.ParseColor(attribute.String.ToString()));
					layoutLook.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.windowshadowgreen));
					textViewLine2.SetTextColor(Android.Graphics.Color.ParseColor(attribute.String.ToString()));
					textViewLine1.Text = Resources.GetString(Resource.String.iot_avvertenze_programma_connesso);
					btnVerifyAP.Visibility = ViewStates.Gone;
					// Reads ParAPID, which the presence handler assigns before calling this
					// method.
					textViewLine2.Text = "(" + ParAPID + ")";
					textViewLine2.Visibility = ViewStates.Visible;
				}
                else
                {
					TypedValue attribute = APPTheme.GetProperty(Activity, Resource.Attribute.OutfitColorFail);
					textViewLine1.SetTextColor(Android.Graphics.Color.ParseColor(attribute.String.ToString()));
					layoutLook.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.windowshadowred));
					textViewLine2.SetTextColor(Android.Graphics.Color.ParseColor(attribute.String.ToString()));
					if (ip_address != null)
                    {
						textViewLine1.Text = Resources.GetString(Resource.String.iot_avvertenze_programma_conrouter);
						textViewLine2.Text = "(" + string.Join(",", ip_address) + ")";
						textViewLine2.Visibility = ViewStates.Visible;
					}
					else if (MACAddress != null)
                    {
						textViewLine1.Text = Resources.GetString(Resource.String.iot_avvertenze_programma_annoveiot);
						textViewLine2.Text = "(" + MACAddress + ")";
						textViewLine2.Visibility = ViewStates.Visible;
					}
                    else
                    {
						textViewLine1.Text = Resources.GetString(Resource.String.iot_avvertenze_programma_nonpresente);
						textViewLine2.Text = "";
						textViewLine2.Visibility = ViewStates.Gone;
					}

					btnVerifyAP.Visibility = ViewStates.Visible;
				}

				btnWIFINext.Tag = trovato.ToString();
				SetNextButtonColor(btnWIFINext);
            }));
        }

        /// <summary>
        /// The Tag must hold the string "True" for the active style; any other value, including ""
        /// or "False", gives the empty style.
        /// </summary>
        public void SetNextButtonColor(Button button)
        {
            if ((string)button.Tag == "True")
            {
				button.SetBackgroundResource(Resource.Drawable.btnwizard_go);
			}
			else
            {
				button.SetBackgroundResource(Resource.Drawable.btnwizard_empty);
			}
		}
		#endregion

		#region event

		/// <summary>
		/// RcTemp and WiFi replies share the access-point branch and end in StatoAccessPoint. An Rn
		/// reply either continues to the device list after a delay or shows the root-node error.
		/// </summary>
		private void myMessageReceived_iot_VerifyPresenceOf(object sender, EventArgs_MessageReceived_iot_VerifyPresenceOf e)
        {
            switch (e.dest)
            {
                case MeshDevice.RcTemp:  /// TEMP
                case MeshDevice.WiFi: /// ICON
                {
                    if (e.result)
                    {
						GlobalValues.HideWait();
						ParAPID = e.macAddr.TrimEnd();
						StatoAccessPoint(true, e.macAddr, null);
						// From here Pong is sent every 20 s until Disconnetti or a Step that stops
						// it.
						timerPong.Start();
					}
                    else
                    {
						GlobalValues.HideWait();
						StatoAccessPoint(false, e?.macAddr, null);
					}
                    break;
                }
                case MeshDevice.Rn:
                {
						if (e.result)
						{
							DelayFromDeviceList();
						}
						else
						{
							WizardIOTSupport.ErroreRN(Activity);
						}
						break;
                }
            }
        }

		/// <summary>
		/// Waits 1.5 s after the root node answers before requesting the device list.
		/// </summary>
		private async void DelayFromDeviceList()
        {
			await Task.Delay(1500);
			Comandi(IOTCommand.DeviceList);
		}
		/// <summary>
		/// The list arrives in parts: Start clears ParArrCommand, each Partial adds one queued
		/// message, and Finish moves on to the credential check. The router-change message is built
		/// from the current ParSSID and ParPWD.
		/// </summary>
		private void myMessageReceived_iot_GetDeviceListPartialAnswer(object? sender, EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer e)
        {
			Console.WriteLine("RISPOSTA DEVICE LISTA - " + e.status);


			switch (e.status)
			{
				case DeviceListStatus.Start:
					ParArrCommand.Clear();
					GlobalValues.ShowWait(Resources.GetString(Resource.String.iot_ricercadevcie));
					break;

				case DeviceListStatus.Partial:

					string mac = "";
					string ruolo = "";
					MeshDevice meshType = e.meshType;

					// A WiFi entry is addressed as RcTemp with role "RC", and its hex fwVer sets
					// ParFwAP; for example, "5A" gives 90. Node entries pass their MAC as the
					// target; other types pass an empty MAC.
					if (e.meshType == MeshDevice.WiFi)
					{
						meshType = MeshDevice.RcTemp;
						ruolo = "RC";
						ParFwAP = int.Parse(e.fwVer, NumberStyles.HexNumber);
					}
					else if (e.meshType == MeshDevice.Node)
					{
						mac = e.macAddr;
						ruolo = "N";
					}
					else if (e.meshType == MeshDevice.RcTemp)
					{
						ruolo = "AP";
					}
					else if (e.meshType == MeshDevice.Rn)
					{
						ruolo = "RN";
					}

					Console.WriteLine("PREPARO STRINGA PER " + (meshType));

					lantatec_ios.ServiceClasses.IoTDevice device = new lantatec_ios.ServiceClasses.IoTDevice(ruolo, "LUCE", e.name, e.address, e.macAddr, e.devType, e.uabc, e.uid, e.alive ? "1" : "0", e.fwVer);
					
					// Item1 keeps the reported type (WiFi, not RcTemp), which AttivaProgrammazione
					// uses to put WiFi entries last.
					ParArrCommand.Add(new Tuple<MeshDevice, bool, string, int, byte[], lantatec_ios.ServiceClasses.IoTDevice>(e.meshType, false, Resources.GetString(Resource.String.iot_modificadevice) + ruolo, 0, eldadex.dominaPlus.CreateMessage_IOT_SetRouterChangeParameters(meshType, mac, ParSSID, ParPWD), device));

					break;

				case DeviceListStatus.Finish:

					timerListaDispositivi.Stop();

					// The watch stays off while CredentialCheck waits; timerCheckCredentials
					// bounds that wait instead.
					eldadex.EnableCheckMuto(false);

					Comandi(IOTCommand.CredentialCheck);					
					break;

			}
		}

		/// <summary>
		/// Raised by eldadex when the link goes silent. Pending sends are stopped and the error
		/// dialog offers to reset the still-queued devices.
		/// </summary>
		private void myMessageReceived_iot_SocketMuto(object? sender, lantatec_ios.ServiceClasses.EventArgs_SocketMuto e)
		{
			eldadex.EnableCheckMuto(false);

			if (timerConfigurazione != null && timerConfigurazione.Enabled)
			{
				timerConfigurazione.Stop();
			}

			ErroreSettaggioDevice(Resources.GetString(Resource.String.iot_socketmuto));
		}

		/// <summary>
		/// Runs action after delay milliseconds, on whatever thread the await resumes on.
		/// </summary>
		public async Task DelayActionAsync(int delay, Action action)
		{
			await Task.Delay(delay);
			action();
		}

	
		/// <summary>
		/// Copies ParArrCommand into ParArrCommandOrdered by type: Node, then Rn, then WiFi.
		/// Entries of any other Item1 type are not copied. Each entry gets its running percentage,
		/// integer-divided by the total; with 3 entries that is 33, 66 and 100.
		/// </summary>
		private void AttivaProgrammazione() /// router, sensori, luci
        {
            int errorCount = 0; 

			ParArrCommandOrdered.Clear();
			ParErrorCommand.Clear();

			/// ATTENZIONE !!!!   creo la lista ordinandola per l'ordine d settaggio impostato in Set e Get
			for (int i = 1; i <= 3; i++)
			{
                MeshDevice meshtype = MeshDevice.Node;
				if (i == 2)
					meshtype = MeshDevice.Rn;
				else if (i == 3)
					meshtype = MeshDevice.WiFi;

                for (int j = 0; j < ParArrCommand.Count; j++)
				{
					if (ParArrCommand[j].Item1 == meshtype)
					{
						string perc = "\n" + ((100 * (ParArrCommandOrdered.Count + 1))/ParArrCommand.Count).ToString() + "%";
						// Tuples are immutable, so the entry is rebuilt with the percent text and
						// value and written back before being queued.
						ParArrCommand[j] = Tuple.Create(ParArrCommand[j].Item1, ParArrCommand[j].Item2, ParArrCommand[j].Item3 + perc, 100 * (ParArrCommandOrdered.Count + 1) / ParArrCommand.Count, ParArrCommand[j].Item5, ParArrCommand[j].Item6);

						ParArrCommandOrdered.Add(ParArrCommand[j]);

						// Any device below firmware 86 stops the whole run: the error dialog
						// reports "errors of total" and offers a reset instead of sending
						// anything.
						if (ParArrCommand[j].Item6.FwVer < 86)
							errorCount++;
					}
				}
			}

            if (errorCount > 0)
            {
                GlobalValues.HideWait();

				string errorString = Resources.GetString(Resource.String.iot_versionatroucurota);

                errorString = errorString.Replace("%1$s", errorCount.ToString());
				errorString = errorString.Replace("%2$s", ParArrCommandOrdered.Count.ToString());

				ErroreSettaggioDevice(errorString);
			}
            else if (ParArrCommandOrdered.Count > 0)
			{
				// The watch is turned on and the first message goes out 4 s later through
				// configurazione_Enlapsed.
				eldadex.EnableCheckMuto(true);
                timerConfigurazione.Start();
			}
            else
            {
                GlobalValues.HideWait();
				ErroreSettaggioDevice(Resources.GetString(Resource.String.iot_nodevicesocket));
            }
		}

		/// <summary>
		/// A failed reply is only recorded; the run continues either way. The next message is sent
		/// after 4 s, or, when the queue is empty, the final screen follows after a 1.5 s pause.
		/// </summary>
		private void myMessageReceived_iot_RouterChange(object? sender, EventArgs_MessageReceived_iot_RouterChange e)
        {
			/// aggiorno la lista
			/// 
            if (!e.result)
            {
                ParErrorCommand.Add(new Tuple<MeshDevice, string>(e.dest, e.macAddr));
			}
			Console.WriteLine("Router CHANGE: " + e.macAddr);

			if (ParArrCommandOrdered.Count > 0)
			{
				timerConfigurazione.Start();
            }
			else
			{
                DelayFromNextStep();
			}
        }

		/// <summary>
		/// Moves from the SSID screen to the final screen after the last RouterChange reply.
		/// </summary>
		private async void DelayFromNextStep()
        {
			await Task.Delay(1500);

			Activity.RunOnUiThread(new Action(() =>
			{
				GlobalValues.HideWait();
				GoToNextStep();
			}));
		}


		/// <summary>
		/// Stops the 20 s timeout first, so a late timer cannot raise a second error. Success
		/// starts programming; SSID_NotFound, Authentication_Failed and GenericError each map to
		/// their own toast, and a false result means the command itself failed.
		/// </summary>
		private void myMessageReceived_iot_CredentialCheck(object sender, EventArgs_MessageReceived_iot_CredentialsCheck e)
		{
			timerCheckCredentials.Stop();

			if (e.result)
			{
				if (e.check_result == CredentialsCheckResults.Success)
				{
					AttivaProgrammazione();
					return;
				}
				else if(e.check_result == CredentialsCheckResults.SSID_NotFound)
                {
                    ErroreSSIDPassword(Activity, Resource.String.iot_credenziali_errore_ssid_not_found);
					return;
				}
				else if (e.check_result == CredentialsCheckResults.Authentication_Failed)
				{
					ErroreSSIDPassword(Activity, Resource.String.iot_credenziali_errore_password);
					return;
				}
				else if (e.check_result == CredentialsCheckResults.GenericError)
				{
					ErroreSSIDPassword(Activity, Resource.String.iot_credenziali_errore_generico);
					return;
				}
			}
			else
			{
				ErroreSSIDPassword(Activity, Resource.String.iot_credenziali_errore_comando);
			}
		}
		#endregion

		#region comandi setting IOT

		/// <summary>
		/// Turns the silent-socket watch on before contacting the devices. With several devices the
		/// root node is verified first, with retries through timerTentativo; with one device the
		/// list is requested at once.
		/// </summary>
		public void Configura()   /// aggiunto per gestire se fare prima la lista dei dispositivi 
        {
            eldadex.EnableCheckMuto(true);

            if (ParPiuDispositivi)
            {
				Activity.RunOnUiThread(new Action(() =>
				{
					GlobalValues.ShowWait("Ricerca ROOT NODE");
				}));

				num_tentativo_corrente = 0;
				lastIOTCommand = IOTCommand.VerifyRN;

				Comandi(IOTCommand.VerifyRN);
			}
            else
            {
				Comandi(IOTCommand.DeviceList);
			}
		}

		#endregion

		#region Errori

		/// <summary>
		/// Returns true when another attempt has been scheduled on timerTentativo. It returns false
		/// once the counter reaches the limit, after hiding the wait and calling DeviceNonTrovato.
		/// </summary>
		public bool NuovoTentativo()
        {
            num_tentativo_corrente++;
            if (num_tentativo_corrente >= num_tentativo_massimo)
			{
                GlobalValues.HideWait();
                DeviceNonTrovato();
			}
			else
			{
				timerTentativo.Start();
				return true;
			}
            return false;
        }

        /// <summary>
        /// timerPong is stopped before the disconnect so that Pong stops being sent along with the
        /// link.
        /// </summary>
        private void Disconnetti()
        {
			timerPong.Stop();
			eldadex.Disconnect();
		}

		/// <summary>
		/// Shows the scanned SSIDs in a dialog; choosing one fills txtSSID through
		/// Listview_ItemClick, and Cancel just closes it.
		/// </summary>
		private Task<bool> DisplayWifiSSID()
		{
			TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();

			View view = LayoutInflater.Inflate(Resource.Layout.dialog_lstview, null);
			ListView listView = (ListView)view.FindViewById(Resource.Id.listViewDlg);

			listView.ItemClick += Listview_ItemClick;
			string[] wifiNetworks = NetworkLocation.Utility.Wifi.WiFiNetworks.ToArray();

			Android.Widget.ArrayAdapter<string> adapter = new ArrayAdapter<string>(GlobalValues.mainVC, Resource.Layout.listview_linetext_with_result, wifiNetworks);

			using (AlertDialog.Builder builder = new AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.AlertDialogTheme))
			{
				builder.SetTitle(Resources.GetString(Resource.String.mobilenetwork_ssid));
				builder.SetMessage(Resources.GetString(Resource.String.wifi_desc));
				builder.SetView(view);

				builder.SetNegativeButton(Activity.Resources.GetString(Resource.String.BtnCancel),
						  delegate
						  {
						  });

				dialogWifiSelectedSSID = builder.Create();
			}

			view.FindViewById<ListView>(Resource.Id.listViewDlg).Adapter = adapter;
			dialogWifiSelectedSSID.Show();


			return tcs.Task;
		}

		private void Listview_ItemClick(object? sender, AdapterView.ItemClickEventArgs e)
		{
			int position = e.Position;
			// The position indexes WiFiNetworks, the same list the adapter's array was copied from
			// when the dialog opened.
			txtSSID.Text = NetworkLocation.Utility.Wifi.WiFiNetworks[position];
			e.View.Selected = true;

			if (dialogWifiSelectedSSID is not null)
				dialogWifiSelectedSSID.Dismiss();
		}

		public override void OnResume()
		{
			base.OnResume();

			// Sets the main screen's back button and new-installation controls each time the
			// wizard becomes visible.
			GlobalValues.mainVC.ShowBack(true);
			GlobalValues.mainVC.ShowNuovoImpianto();
		}

		/// <summary>
		/// After the last failed attempt, the access-point check shows the red "not present" status
		/// with no MAC, and the root-node check shows the root-node error. Both drop the link
		/// first.
		/// </summary>
		private void DeviceNonTrovato()
        {
            Activity.RunOnUiThread(new Action(() =>
            {
                switch (lastIOTCommand)
                {
                    case IOTCommand.VerifyTEMP_RC:
						Disconnetti();
						StatoAccessPoint(false, null, null);
						break;


                    case IOTCommand.VerifyRN:
						Disconnetti();
						WizardIOTSupport.ErroreRN(Activity);
                        break;
                }
			}));
		}

		/// <summary>
		/// Turns off the silent-socket watch, then hides the wait and shows the toast on the UI
		/// thread; the wizard stays on the current screen.
		/// </summary>
		public void ErroreSSIDPassword(AndroidX.Fragment.App.FragmentActivity activity, int resource)
		{
			eldadex.EnableCheckMuto(false);

			activity.RunOnUiThread(new Action(() =>
			{
				GlobalValues.HideWait();
				string messaggio = string.Format(Resources.GetString(resource));
				ConnectionSupport.MakeToast(messaggio);
			}));
		}

		/// <summary>
		/// When the installation already has an SSID, the message names it through %1$s.
		/// </summary>
		public void ErroreWiFi(AndroidX.Fragment.App.FragmentActivity activity)
		{
			activity.RunOnUiThread(new Action(() =>
			{
				string messaggiowifierror = string.Format(Resources.GetString(Resource.String.iot_connectwifierror));
				if (deviceEsistente.Ssid != null && deviceEsistente.Ssid.Length > 0)
				{
					messaggiowifierror = string.Format(Resources.GetString(Resource.String.iot_connectwifierror_singledevice));
					messaggiowifierror = messaggiowifierror.Replace("%1$s", deviceEsistente.Ssid);
				}
                ConnectionSupport.MakeToast(messaggiowifierror);
			}));
		}

		/// <summary>
		/// Confirming the dialog resets the devices still in ParArrCommandOrdered and leaves the
		/// wizard by clearing the back stack.
		/// </summary>
		private void ErroreSettaggioDevice(string message)
        {
			eldadex.EnableCheckMuto(false);
			GlobalValues.HideWait();

			Activity.RunOnUiThread(new Action(() =>
			{
				/// PROVOCO, A TUTTI I DISPOSITIVI, UN RESET PER IL FACTORY
				/// 
				AlertDialog.Builder builder = new AlertDialog.Builder(Activity, Resource.Style.AlertDialogTheme);

				builder.SetTitle("Attenzione");

				builder.SetMessage(message);

				builder.SetPositiveButton("OK", (senderAlert, args) =>
				{
					Comandi(IOTCommand.DeviceReset);
					GlobalValues.mainVC.ClearBackStack();
				});
				builder.Show();
			}));
		}
		#endregion

		#region salvataggio impianto

		/// utilizzata per eventuali backups
		/// 
		private void SaveImpianto()
		{
			// Loads the address book and writes the new SSID, password, HasRouter and cloud flag
			// into the record. It removes the first entry with the same MeshID and then the first
			// with the same RNMac, appends the record and saves. If one old entry matches both
			// keys, it is removed once and the second check finds nothing.
			List<deviceInfoIOT> impianti = AddressBookManager.GetIOTBook();
			deviceInfoIOT device = deviceEsistente;
			device.Ssid = ParSSID;
			device.Pwd = ParPWD;
			device.HasRouter = true;
			device.mustSendToCloud = true;

			if (impianti.Any(x => x.MeshID == device.MeshID))
			{
				impianti.Remove(impianti.First(x => x.MeshID == device.MeshID));
			}

			if (impianti.Any(x => x.RNMac == device.RNMac))
			{
				impianti.Remove(impianti.First(x => x.RNMac == device.RNMac));
			}

			impianti.Add(device);
			AddressBookManager.SaveIOTBook(impianti);
		}
		#endregion
	}
}
