/*
 * Runs a step-by-step Android wizard that finds mesh devices over the phone's Wi-Fi link, lets the
 * user pick them, and sends each one the network name, password and mesh id. It then saves the
 * resulting installation in the address book. GoToNextStep and GotoPrevStep move the STEP counter,
 * AlgoritmoNext maps that counter to a screen for a new or an existing installation, and Step
 * shows the screen and resets what it needs. Requests go out through Comandi on the eldadex link.
 * Replies arrive as events whose handlers update the shared Par fields, restart timers and advance
 * the step. Several System.Timers.Timer instances pace retries, time out waits and feed queued
 * configuration messages one at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Timers;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Text;
using Android.Text.Method;
using Android.Content;
using Android.Content.PM;
using Android.Preferences;
using Android.Util;
using Android.Webkit;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using AndroidX.SwipeRefreshLayout.Widget;
using LantaTec.ServiceClasses;
using lantatec_ios.ServiceClasses;
using NetworkLocation.Utility;
using Microsoft.Maui.Networking;
using static AVEbusSharp.AVEDominaPlus;

namespace LantaTec.Fragments
{
    /// <summary>
    /// Implements the item click, long click and identify callbacks, so the device list adapter and
    /// the saved installation adapter can call back into the wizard.
    /// </summary>
    public class WizardIOT : AndroidX.Fragment.App.Fragment, iOnClickItemListener, iOnLongClickItemListener, iOnIdentifyIOTItemListener
    {
        /// <summary>
        /// Screen identifiers passed to Step, where each value has its own case in the switch.
        /// AlgoritmoNext chooses which one to show for a given STEP, so the numbers here do not
        /// give the order the user sees.
        /// </summary>
        public enum IOTView
        {
            ViewWIFI = 1,
            ViewOtherDevice = 2,
            ViewRN = 3,
            ViewListDevice = 4,
            ViewListConfirm = 5,
            ViewRouter = 6,
            ViewSSID = 7,
            ViewFinal = 8,
            ViewImpiantiEsistenti = 9,
            ViewImpiantiPiuDispositivi = 10
        }

        /// <summary>
        /// Requests that Comandi handles, plus the latest verify request kept in lastIOTCommand.
        /// Comandi has cases for Disconnect, VerifyAP, VerifyRN, DeviceList, ConfirmList, Pong and
        /// CheckCredential. Identify requests are sent from onIdentifyDevice instead.
        /// </summary>
        public enum IOTCommand
        {
            Connect = 1,
            Disconnect = 2,
            VerifyAP = 3,
            VerifyRN = 4,
            DeviceList = 5,
            ConfirmList = 6,
            Pong = 7,
            IdentifyDevice = 8,
            CheckCredential = 9

        }

        /// <summary>
        /// When false, the help button on the WIFI screen keeps its layout visibility and gets no
        /// click handler.
        /// </summary>
        bool MOSTRA_HELP = false;
        /// <summary>
        /// Set by the verify buttons before the retry timer starts. DeviceNonTrovato,
        /// sendRN_Enlapsed and tentativo_Enlapsed read it to decide whether the AP screen or the
        /// root node screen is affected.
        /// </summary>
        private IOTCommand lastIOTCommand;
        private AndroidX.AppCompat.App.AlertDialog dialogWifiSelectedSSID;

        /// <summary>
        /// One link object per wizard instance. Every request goes out through it, and OnCreateView
        /// attaches the reply handlers to its events.
        /// </summary>
        private EldaDex eldadex = new EldaDex();

        /// <summary>
        /// These two fields are static, so they are shared by all WizardIOT instances. ParMeshID is
        /// built by createMeshId from the AP reply. ParMeshIDEsistente holds the id of a saved
        /// installation and, when it is not empty, replaces ParMeshID in every confirm message.
        /// </summary>
        private static string ParMeshID = "";
        private static string ParMeshIDEsistente = "";
        /// <summary>
        /// True for a new installation. It selects the branch of AlgoritmoNext, and in SaveImpianto
        /// it decides which mesh id is stored and whether the record is marked for the cloud.
        /// </summary>
        private bool ParNuovoImpianto = true;
        /// <summary>
        /// Whether the devices join a router network. It changes the SSID screen, whether
        /// credentials are checked first, how the AP is fixed, and which address SaveImpianto
        /// stores.
        /// </summary>
        private bool ParHasRouter = true;
        /// <summary>
        /// ParAPID and ParRNID hold the trimmed MACs from the presence replies. They are shown on
        /// the status screens and filter the device list, and ParAPID also seeds the suggested SSID
        /// when there is no router.
        /// </summary>
        private string ParAPID = "";
        private string ParRNID = "";
        /// <summary>
        /// Root node MAC. It is set while the queue is built or confirmed, stored in the saved
        /// record, and used by findImpianto to locate the installation after configuration.
        /// </summary>
        private string ParRNMac = "";
        private string ParIPAddress = "";
        private string ParNomeImpianto = "";
        /// <summary>
        /// Installation given to the constructor. When it is not null, the WIFI step refills the
        /// Par fields from it each time that screen is shown.
        /// </summary>
        private deviceInfoIOT deviceEsistente = null;
        /// <summary>
        /// Answers from the yes/no screens: whether other devices exist beyond the AP, whether to
        /// search for all devices, and whether an existing installation has more devices. Each
        /// answer changes the route in AlgoritmoNext or the fix command queued for the AP.
        /// </summary>
        private bool ParAltroDispositivo = false;
        private bool ParCercaDispositivi = false;
        private bool ParEsistentePiuDispositivi = false;
        /// <summary>
        /// Name of the device whose message was sent last. The final screen names it when
        /// errLastDevice is set.
        /// </summary>
        public string lastDeviceName = "";
        private string ParSSID = "";
        private string ParPWD = "";

        /// <summary>
        /// AP firmware version, parsed as hexadecimal from the device list; for example "1A" gives
        /// 26. Below GlobalValues.MIN_IOT_FW_CREDENTIAL_CHECK, the credential check is skipped.
        /// </summary>
        private int ParFwAP;

        /// <summary>
        /// Untyped list of IoTDevice items. The same instance is handed to WizardAdapter, so
        /// changes appear after wizardAdapter.notify. The list reply handler clears and adds items
        /// on the UI thread.
        /// </summary>
        private ArrayList ParDeviceList = new ArrayList();
        /// <summary>
        /// Same pattern for saved installations. ReloadDataImpiantiEsistenti refills this instance
        /// in place and does not replace it, so the adapter keeps the reference it was built with.
        /// </summary>
        private List<deviceInfoIOT> ParImpiantoEsistenteList = new List<deviceInfoIOT>();

        /// <summary>
        /// Position in the AlgoritmoNext sequence. It starts at -1, so the GoToNextStep at the end
        /// of OnCreateView lands on step 0. ErroreSettaggioDevice sets it back to -1 to restart the
        /// wizard.
        /// </summary>
        private int STEP = -1;


        /// <summary>
        /// Step sets canClose to false for every screen, and only the WIFI and final cases set it
        /// back to true. errLastDevice is set when the link went mute after the last queued
        /// message.
        /// </summary>
        public bool canClose = false;
        public bool errLastDevice = false;
        private RelativeLayout viewHelp, viewAP,viewWIFI,viewOtherDevice,viewRN,viewListDevice,viewListConfirm,viewRouter,viewSSID,viewPiuDispositivi,viewFinal,viewImpiantiEsistenti = null;
        private WizardAdapter wizardAdapter;
        private WizardImpiantoEsistenteAdapter wizardImpiantoEsistenteAdapter;
        private LinearLayoutManager mLayoutManager,mLayoutImpiantoEsistenteManager;
        private SwipeRefreshLayout refresher;

        private LinearLayout viewAPStatus,viewRNStatus = null;

        private Button btnVerifyAP, btnVerifyRN, btnBack, btnWIFINext, btnRNNext;
        private Button btnWifiSelect;
        private TextView lblTitolo, lblConfirm,lblFinalError,lblNumDevice,lblNumDeviceCheck,lblRN;
        private EditText txtSSID,txtPWD,txtPWDConfirm;
        private WebView webView;

        /// <summary>
        /// Retry counters read by NuovoTentativo. The verify buttons reset the current count to 0
        /// and set the limit; a failed connect in Comandi sets the limit to MAX_TENTATIVI_CONNECT
        /// without resetting the count.
        /// </summary>
        public int num_tentativo_corrente;
        public int num_tentativo_massimo;

        private int MAX_TENTATIVI_CONNECT = 2;
        private int MAX_TENTATIVI_VERIFY = 2;
        private int INTERVALLO_TENTATIVI = 2000;

        /// <summary>
        /// All of these are created in OnCreateView. System.Timers.Timer raises Elapsed on a pool
        /// thread, so the handlers reach views through RunOnUiThread or through methods that do.
        /// </summary>
        public System.Timers.Timer timerTentativo;
        public System.Timers.Timer timerConfigurazione;
        public System.Timers.Timer timerListaDispositivi;
        public System.Timers.Timer timerCheckCredentials;
        public System.Timers.Timer timerPong;
        public System.Timers.Timer timerRN;

        /// <summary>
        /// Queue of configuration messages built by Comandi(ConfirmList). Each tuple holds a
        /// restart-timer flag, the wait text, a progress percent, the encoded message and the
        /// device name. configurazione_Enlapsed sends the head of the queue and removes it.
        /// </summary>
        private List<Tuple<bool, string, int, byte[], string>> ParArrayConfirmCommand = new List<Tuple<bool, string, int, byte[], string>>();

        /// <summary>
        /// CurRetryConfig counts how many times RetryLastCommand was resent after the link went
        /// mute, up to MaxRetryConfig. A confirm reply for a known device resets it, so the limit
        /// of 5 applies to each command, not to the whole queue.
        /// </summary>
        int CurRetryConfig = 0;
        int MaxRetryConfig = 5;
        Tuple<bool, string, int, byte[], string> RetryLastCommand;

        /// <summary>
        /// A null device starts a new installation named by NomeImpianto. Otherwise the
        /// installation already exists, and its stored name wins over the parameter.
        /// </summary>
        public WizardIOT(deviceInfoIOT device, string NomeImpianto = "")
        {
            deviceEsistente = device;
            ParNuovoImpianto = deviceEsistente == null;
            ParNomeImpianto = deviceEsistente == null ? NomeImpianto : deviceEsistente.NomeImpianto;
        }

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }
        /// <summary>
        /// The timers stop with the view, so none fires after the wizard is left. The socket is
        /// closed on a pool thread, so closing cannot hold up the UI.
        /// </summary>
        public override void OnDestroyView()
        {
            base.OnDestroyView();
            timerTentativo.Stop();
            timerConfigurazione.Stop();
            timerListaDispositivi.Stop();
            timerCheckCredentials.Stop();
            timerRN.Stop();
            Task.Run(() =>
            {
                Disconnetti();
            }).ConfigureAwait(false);
        }

        /// <summary>
        /// Wires the reply events, finds every screen and button, builds the two lists and the
        /// timers, and then shows step 0. The timers must exist before the final GoToNextStep,
        /// because the WIFI step stops timerPong at once: Step runs synchronously when
        /// RunOnUiThread is called on the UI thread.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Every reply the wizard acts on is routed to its handler here. The mute event at the
            // end drives the resends of the configuration queue.
            eldadex.dominaPlus.MessageReceived_iot_VerifyPresenceOf += new EventHandler<AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_VerifyPresenceOf>(myMessageReceived_iot_VerifyPresenceOf);
            eldadex.dominaPlus.MessageReceived_iot_ConfirmDevice += new EventHandler<AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_ConfirmDevice>(myMessageReceived_iot_ConfirmDevice);
            eldadex.dominaPlus.MessageReceived_iot_FixDeviceAs += new EventHandler<AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_FixDeviceAs>(myMessageReceived_iot_FixDeviceAs);
            eldadex.dominaPlus.MessageReceived_iot_GetDeviceListPartialAnswer += new EventHandler<AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer>(myMessageReceived_iot_GetDeviceListPartialAnswer);
            eldadex.dominaPlus.MessageReceived_iot_NotifyConnNotAvailable += new EventHandler<AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_NotifyConnNotAvailable>(MessageReceived_iot_NotifyConnNotAvailable);
            eldadex.dominaPlus.MessageReceived_iot_CredentialsCheck += new EventHandler<AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_CredentialsCheck>(myMessageReceived_iot_CredentialCheck);
            eldadex.Handler_SocketMuto += new EventHandler<EventArgs_SocketMuto>(myMessageReceived_iot_SocketMuto);




            // The starting address is the AP's, trimmed. It is what gets stored when the
            // installation has no router.
            ParIPAddress = eldadex.EldaDexAPIPAddress.TrimEnd();
            

            View view = inflater.Inflate(Resource.Layout.wizardiot, container, false);

            lblTitolo = view.FindViewById<TextView>(Resource.Id.lblTitolo);
            refresher = view.FindViewById<SwipeRefreshLayout>(Resource.Id.refresher);
            // Pull to refresh asks for the device list again and clears the spinner through a
            // posted UI call. The list's own wait message covers the request while replies arrive.
            refresher.Refresh += (object sender, EventArgs e) =>
            {
                Comandi(IOTCommand.DeviceList);
                Task.Factory.StartNew(() =>
                {
                    Activity.RunOnUiThread(() =>
                    {
                        refresher.Refreshing = false;
                    });
                });
            };

            viewAP = view.FindViewById<RelativeLayout>(Resource.Id.viewAP);
            Button btnNuovoImpianto = viewAP.FindViewById<Button>(Resource.Id.btnAP1);
            // The two first-screen buttons record whether the installation is new and then advance
            // the step.
            btnNuovoImpianto.Click += delegate {
                ParNuovoImpianto = true;
                GoToNextStep();
            };
            Button btnImpiantoEsistente = viewAP.FindViewById<Button>(Resource.Id.btnAP2);
            btnImpiantoEsistente.Click += delegate {
                ParNuovoImpianto = false;
                GoToNextStep();
            };

            viewWIFI = view.FindViewById<RelativeLayout>(Resource.Id.viewWIFI);
            Button btnHelpAP = viewWIFI.FindViewById<Button>(Resource.Id.btnHelpAP);
            if(MOSTRA_HELP)
            {
                btnHelpAP.Visibility = ViewStates.Visible;
                btnHelpAP.Click += delegate
                {
                    viewHelp.Visibility = ViewStates.Visible;
                    ToggleHelp(true);
                };
            }
            btnVerifyAP = viewWIFI.FindViewById<Button>(Resource.Id.btnVerifyAP);
            // Stops with a toast when the MAUI Connectivity profiles include no Wi-Fi. Otherwise
            // it shows a wait message and moves the rest off the UI thread.
            btnVerifyAP.Click += delegate {

                var profiles = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
                if (!profiles.Contains(ConnectionProfile.WiFi))
                {
                    ErroreWiFi();
                    return;
                }

                GlobalValues.ShowWait(Resources.GetString(Resource.String.msg_waitverifyap));
                Task.Run(() =>
                {

                    // Closing the link first means the verify starts with no open connection,
                    // since Comandi connects before every send. The counter and limit are set
                    // before the timer starts, because NuovoTentativo reads them.
                    Disconnetti();
                    num_tentativo_corrente = 0;
                    num_tentativo_massimo = MAX_TENTATIVI_VERIFY;
                    lastIOTCommand = IOTCommand.VerifyAP;
                    // The first request goes out when the timer fires, INTERVALLO_TENTATIVI ms
                    // later, not at once.
                    timerTentativo.Start();
                }).ConfigureAwait(false);
            };


            viewAPStatus = viewWIFI.FindViewById<LinearLayout>(Resource.Id.viewAPStatus);


            Button btnWifiSettings = viewWIFI.FindViewById<Button>(Resource.Id.btnWifiSetting);
            // Opens the system Wi-Fi settings, so the user can join the device's network before
            // verifying.
            btnWifiSettings.Click += delegate {
                Intent intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
                Activity.StartActivity(intent);
            };

            btnWIFINext = viewWIFI.FindViewById<Button>(Resource.Id.btnWIFINext);
            // The tag is "True" only after StatoAccessPoint reports the AP as found, since it
            // stores bool.ToString(). Until then, this button does nothing.
            btnWIFINext.Click += delegate {
                if ((string)btnWIFINext.Tag == "True")
                {
                    GoToNextStep();
                }
            };

            viewOtherDevice = view.FindViewById<RelativeLayout>(Resource.Id.viewOtherDevice);
            var btnAltroDevice = viewOtherDevice.FindViewById<Button>(Resource.Id.btnOtherDevice1);
            // Records whether more devices than the AP take part, which selects the longer route
            // in AlgoritmoNext.
            btnAltroDevice.Click += delegate {
                ParAltroDispositivo = true;
                GoToNextStep();
            };
            var btnNoAltroDevice = viewOtherDevice.FindViewById<Button>(Resource.Id.btnOtherDevice2);
            btnNoAltroDevice.Click += delegate {
                ParAltroDispositivo = false;
                GoToNextStep();
            };

            viewRN = view.FindViewById<RelativeLayout>(Resource.Id.viewRN);

            lblRN = viewRN.FindViewById<TextView>(Resource.Id.lblRN);

            btnVerifyRN = viewRN.FindViewById<Button>(Resource.Id.btnVerifyRN);
            // Unlike the AP check, this does not close the link first, and it starts the retry
            // timer directly on the UI thread.
            btnVerifyRN.Click += delegate {
                GlobalValues.ShowWait(Resources.GetString(Resource.String.msg_waitverifyrn));
                num_tentativo_corrente = 0;
                num_tentativo_massimo = MAX_TENTATIVI_VERIFY;
                lastIOTCommand = IOTCommand.VerifyRN;
                timerTentativo.Start();
            };
            btnRNNext = viewRN.FindViewById<Button>(Resource.Id.btnRNNext);
            btnRNNext.Click += delegate {
                // Same guard as the WIFI Next button; StatoRootNode sets this tag.
                if ((string)btnRNNext.Tag == "True")
                {
                    GoToNextStep();
                }
            };
            viewRNStatus = viewRN.FindViewById<LinearLayout>(Resource.Id.viewRNStatus);




            viewListDevice = view.FindViewById<RelativeLayout>(Resource.Id.viewListDevice);
            var btnCercaDispositivi = viewListDevice.FindViewById<Button>(Resource.Id.btnListDevice1);
            // Records whether every reported device is listed, or only the AP and root node found
            // earlier.
            btnCercaDispositivi.Click += delegate {
                ParCercaDispositivi = true;
                GoToNextStep();
            };
            var btnNoCercaDispositivi = viewListDevice.FindViewById<Button>(Resource.Id.btnListDevice2);
            btnNoCercaDispositivi.Click += delegate {
                ParCercaDispositivi = false;
                GoToNextStep();
            };

            viewListConfirm = view.FindViewById<RelativeLayout>(Resource.Id.viewListConfirm);
            var btnListConfirm = viewListConfirm.FindViewById<Button>(Resource.Id.btnListConfirm);
            // Counts the ticked devices. With other devices, at least one must be ticked. With
            // other devices, a search and exactly two ticked, the user must confirm in a dialog
            // whose OK advances. In every other case it advances at once.
            btnListConfirm.Click += delegate {

                int num_selected = 0;
                for (int i = 0; i < ParDeviceList.Count; i++)
                {
                    IoTDevice d = (IoTDevice)ParDeviceList[i];
                    if (d.Selected)
                    {
                        num_selected++;
                    }
                }

                if(num_selected < 1 && ParAltroDispositivo)
                {
                    ConnectionSupport.MakeToast(Resource.String.msg_select_one);
                    return;
                }

                if(ParAltroDispositivo && ParCercaDispositivi && num_selected == 2)
                {
                    DialogoConfermaDevice(Resource.String.msg_confirm_device_3);
                    return;
                }
                GoToNextStep();
            };
            lblConfirm = viewListConfirm.FindViewById<TextView>(Resource.Id.lblConfirm1);
            lblNumDevice = viewListConfirm.FindViewById<TextView>(Resource.Id.lblNumDevice1);
            lblNumDeviceCheck = viewListConfirm.FindViewById<TextView>(Resource.Id.lblNumDeviceCheck);

            // The list adapter shares ParDeviceList and gets this fragment for its callbacks, and
            // notify fills it right away.
            mLayoutManager = new LinearLayoutManager(Activity);
            var recyclerView = viewListConfirm.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.recycler_view02_2X);
            wizardAdapter = new WizardAdapter(ParDeviceList,this);
            wizardAdapter.RegisterAdapterDataObserver(new MyDataSetWizardObserver());
            recyclerView.SetAdapter(wizardAdapter);
            recyclerView.SetLayoutManager(mLayoutManager);
            wizardAdapter.notify(this.Activity, ParDeviceList);


            // The saved installation adapter receives this fragment twice, as both click and
            // long-click listener. Its list is the shared ParImpiantoEsistenteList.
            mLayoutImpiantoEsistenteManager = new LinearLayoutManager(Activity);
            viewImpiantiEsistenti = view.FindViewById<RelativeLayout>(Resource.Id.viewImpiantiEsistenti);
            var recyclerImpiantiView = viewImpiantiEsistenti.FindViewById<AndroidX.RecyclerView.Widget.RecyclerView>(Resource.Id.recycler_view03_2X);
            wizardImpiantoEsistenteAdapter = new WizardImpiantoEsistenteAdapter(ParImpiantoEsistenteList,this,this);
            wizardImpiantoEsistenteAdapter.RegisterAdapterDataObserver(new MyDataSetWizardObserver());
            recyclerImpiantiView.SetAdapter(wizardImpiantoEsistenteAdapter);
            recyclerImpiantiView.SetLayoutManager(mLayoutImpiantoEsistenteManager);
            wizardImpiantoEsistenteAdapter.notify(this.Activity, ParImpiantoEsistenteList);

            viewRouter = view.FindViewById<RelativeLayout>(Resource.Id.viewRoouter);
            var btnConRouter = viewRouter.FindViewById<Button>(Resource.Id.btnRouter1);
            // Records whether a router is present. This also decides the SSID screen layout and
            // the fix command queued for the AP.
            btnConRouter.Click += delegate {
                ParHasRouter = true;
                GoToNextStep();
            };
            var btnSenzaRouter = viewRouter.FindViewById<Button>(Resource.Id.btnRouter2);
            btnSenzaRouter.Click += delegate {
                ParHasRouter = false;
                GoToNextStep();
            };

            viewPiuDispositivi = view.FindViewById<RelativeLayout>(Resource.Id.viewPiuDispositivi);
            var btnPiuDispositivi = viewPiuDispositivi.FindViewById<Button>(Resource.Id.btnPiuDispositivi1);
            // Only used for an existing installation without a router. When true, the AP is fixed
            // as a node instead of a root node.
            btnPiuDispositivi.Click += delegate {
                ParEsistentePiuDispositivi = true;
                GoToNextStep();
            };
            var btnNoPiuDispositivi = viewPiuDispositivi.FindViewById<Button>(Resource.Id.btnPiuDispositivi2);
            btnNoPiuDispositivi.Click += delegate {
                ParEsistentePiuDispositivi = false;
                GoToNextStep();
            };

            viewSSID = view.FindViewById<RelativeLayout>(Resource.Id.viewSSID);
            txtSSID = viewSSID.FindViewById<EditText>(Resource.Id.txtSSID);
            txtPWD = viewSSID.FindViewById<EditText>(Resource.Id.txtPWD);
            txtPWDConfirm = viewSSID.FindViewById<EditText>(Resource.Id.txtPWDConfirm);

            // The tags start at 0 because EyePasswordClicked reads them as an int to know whether
            // the password is hidden.
            Button btnPWD = viewSSID.FindViewById<Button>(Resource.Id.btnPWD);
            btnPWD.Tag = 0;
            Button btnPWDConfirm = viewSSID.FindViewById<Button>(Resource.Id.btnPWDConfirm);
            btnPWDConfirm.Tag = 0;

            btnPWD.Click += delegate {
                EyePasswordClicked(btnPWD, txtPWD);
            };
            btnPWDConfirm.Click += delegate {
                EyePasswordClicked(btnPWDConfirm, txtPWDConfirm);
            };
            btnWifiSelect = viewSSID.FindViewById<Button>(Resource.Id.btnWIFISelect);
            // Checks the fine location permission first. Only then is the scanned list in
            // Wifi.WiFiNetworks offered, and a null or empty list gives a toast instead.
            btnWifiSelect.Click += delegate {

                if (ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Android.Manifest.Permission.AccessFineLocation) != Permission.Granted)
                {
                    ErrorePermessi();
                } else
                {
                    if (Wifi.WiFiNetworks != null && Wifi.WiFiNetworks.Count > 0)
                    {
                        DisplayWifiSSID();
                    } else
                    {
                        ErroreWifiNonTrovate();
                    }
                }
            };

            Button btnNextPWD = viewSSID.FindViewById<Button>(Resource.Id.btnNextPWD);
            // Checks the trimmed input in this order: SSID of 1 to 32 characters, password of 8 to
            // 64 characters (a 7-character password is rejected), SSID not the reserved name, and
            // both password fields equal. It does not change STEP; the configuration replies do
            // that later.
            btnNextPWD.Click += delegate {
                ParSSID = txtSSID.Text.Trim();
                ParPWD = txtPWD.Text.Trim();

                if (ParSSID.Length <= 0 || ParSSID.Length > 32)
                {
                    ConnectionSupport.MakeToast(Resource.String.msg_check_ssid);
                    return;
                }

                if (ParPWD.Length < 8 || ParPWD.Length > 64)
                {
                    ConnectionSupport.MakeToast(Resource.String.msg_check_password);
                    return;
                }

                // The name is rejected in any letter case. It is compared on the trimmed text.
                if(ParSSID.ToLower() == "eldadex")
                {
                    ConnectionSupport.MakeToast(Resource.String.msg_recommended_name);
                    return;
                }

                if(ParPWD != txtPWDConfirm.Text.Trim())
                {
                    ConnectionSupport.MakeToast(Resource.String.msg_pwd_not_equal);
                    return;
                }
                GlobalValues.mainVC.DismissKeyboard();
                // With a router, the AP checks the credentials first. Without one, the
                // configuration queue is built and sent directly.
                if (ParHasRouter)
                {
                    Comandi(IOTCommand.CheckCredential);
                } else
                {
                    Comandi(IOTCommand.ConfirmList);
                }
            };

            



            viewFinal = view.FindViewById<RelativeLayout>(Resource.Id.viewFinal);
            Button btnFinalSetting= viewFinal.FindViewById<Button>(Resource.Id.btnFinalSetting);
            // Gives the user a way to rejoin Wi-Fi, for example to reach the router network once
            // the devices have moved to it.
            btnFinalSetting.Click += delegate {
                Intent intent = new Intent(Android.Provider.Settings.ActionWifiSettings);
                Activity.StartActivity(intent);
            };
            lblFinalError = viewFinal.FindViewById<TextView>(Resource.Id.lblFinalError);

            Button btnFinalClose  = viewFinal.FindViewById<Button>(Resource.Id.btnFinalClose);
            // Clearing the back stack leaves the wizard.
            btnFinalClose.Click += delegate
            {
                GlobalValues.mainVC.ClearBackStack();
            };
            Button btnFinalAddAP = viewFinal.FindViewById<Button>(Resource.Id.btnFinalAddAP);
            // Without a router, the AP address is saved and connected to directly. With a router,
            // the installation is searched for by root node MAC on a separate thread. If it is
            // found, the user confirms the connection; if not, the error text prepared by the
            // final step is shown.
            btnFinalAddAP.Click += delegate {
                if(!ParHasRouter)
                {
                    ParIPAddress = eldadex.EldaDexAPIPAddress.TrimEnd();
                    SaveImpianto();
                    // The address is written to preferences before Connect, so the stored
                    // direct-connection address matches the one used.
                    setIPAddressByType(eldadex.EldaDexAPIPAddress);
                    Connect(eldadex.EldaDexAPIPAddress);
                    GlobalValues.mainVC.ClearBackStack();
                }
                else
                {
                    Activity.RunOnUiThread(() =>
                    {
                        GlobalValues.ShowWait(Resources.GetString(Resource.String.find_network_label));
                    });

                    new System.Threading.Thread(new System.Threading.ThreadStart(() =>
                    {
                        // This search runs off the UI thread; every view update below goes back
                        // through RunOnUiThread.
                        UDPReponse impianto = EldaDex.findImpianto(ParRNMac);
                        if (impianto != null)
                        {
                            // ParIPAddress is set before SaveImpianto, because with a router that
                            // field is the address the record stores.
                            ParIPAddress = impianto.ip_address.TrimEnd();
                            SaveImpianto();
                            setIPAddressByType(impianto.ip_address);
                            Activity.RunOnUiThread(() =>
                            {
                                GlobalValues.HideWait();
                                DisplayDialogConfirmImpianto(impianto);
                            });
                        } else
                        {
                            Activity.RunOnUiThread(() =>
                            {
                                lblFinalError.Visibility = ViewStates.Visible;
                                GlobalValues.HideWait();
                            });
                        }
                    })).Start();
                }
            };



            timerTentativo = new System.Timers.Timer();
            // Delay in milliseconds between retries.
            timerTentativo.Interval = INTERVALLO_TENTATIVI;
            timerTentativo.Elapsed += tentativo_Enlapsed;

            timerConfigurazione = new System.Timers.Timer();
            // Gap in milliseconds before each queued configuration message is sent.
            timerConfigurazione.Interval = 4000;
            timerConfigurazione.Elapsed += configurazione_Enlapsed;

            timerListaDispositivi = new System.Timers.Timer();
            // Longest wait in milliseconds for the device list before the wait message is closed
            // anyway; the same 20 s applies to the credential check below.
            timerListaDispositivi.Interval = 20000;
            timerListaDispositivi.Elapsed += listadispositivi_Enlapsed;

            timerCheckCredentials = new System.Timers.Timer();
            timerCheckCredentials.Interval = 20000;
            timerCheckCredentials.Elapsed += checkCredentials_Enlapsed;


            timerPong = new System.Timers.Timer();
            // The pong timer repeats every 20 s. Its handler does not stop it; only Disconnetti
            // and the WIFI and final steps do.
            timerPong.Interval = 20000;
            timerPong.Elapsed += sendPong_Enlapsed;

            timerRN = new System.Timers.Timer();
            // Time in milliseconds allowed for a root node reply after each RN request.
            timerRN.Interval = 8000;
            timerRN.Elapsed += sendRN_Enlapsed;

            // Shows step 0, the WIFI screen, now that every view and timer exists.
            GoToNextStep();


            return view;
        }

        /// <summary>
        /// Stopping the timer first makes it one-shot. NuovoTentativo starts it again when another
        /// try is allowed.
        /// </summary>
        protected void tentativo_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("TENTATIVO: " + lastIOTCommand.ToString());
            timerTentativo.Stop();
            if (lastIOTCommand == IOTCommand.VerifyAP)
            {
                Comandi(IOTCommand.VerifyAP);
            } else if (lastIOTCommand == IOTCommand.VerifyRN)
            {
                Comandi(IOTCommand.VerifyRN);
            }
        }

        /// <summary>
        /// Sends the head of the queue and shows its text and percent. It keeps that message in
        /// RetryLastCommand and then removes it. Every tuple Comandi builds has the flag false, so
        /// the next send waits for the confirm reply to restart the timer.
        /// </summary>
        protected void configurazione_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("LANCIA COMANDO CONFIG: " + ParArrayConfirmCommand.Count.ToString());
            timerConfigurazione.Stop();
            if (ParArrayConfirmCommand.Count > 0)
            {
                GlobalValues.WaitingMessage(ParArrayConfirmCommand[0].Item2, ParArrayConfirmCommand[0].Item3);
                eldadex.CallEvent(ParArrayConfirmCommand[0].Item4);
                lastDeviceName = ParArrayConfirmCommand[0].Item5;
                bool retry = ParArrayConfirmCommand[0].Item1;

                // Kept before removal, so myMessageReceived_iot_SocketMuto can put the same
                // message back at the front.
                RetryLastCommand = ParArrayConfirmCommand[0];

                ParArrayConfirmCommand.RemoveAt(0);
                if (retry)
                {
                    timerConfigurazione.Start();
                }
            }

        }

        /// <summary>
        /// Fallback for a list that never sends its End status: the wait is hidden and whatever has
        /// arrived is shown.
        /// </summary>
        protected void listadispositivi_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("forza chiusura lista dispositivi waiting");
            timerListaDispositivi.Stop();
            GlobalValues.HideWait();
            ReloadData();
        }

        /// <summary>
        /// No credential answer within 20 s counts as a failed check. The user stays on the SSID
        /// screen and can try again.
        /// </summary>
        protected void checkCredentials_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("forza chiusura ricerca credenziali");
            timerCheckCredentials.Stop();
            ErroreSSIDPassword(Activity, Resource.String.error_credential_checked);
        }

        /// <summary>
        /// Each tick goes through Comandi, which connects before sending.
        /// </summary>
        protected void sendPong_Enlapsed(object sender, ElapsedEventArgs e)
        {
            System.Console.WriteLine("PONG");
            Comandi(IOTCommand.Pong);
        }

        /// <summary>
        /// After 8 s with no RN reply, the RN screen shows not found. This happens only if the
        /// latest verify is still the RN one, so a late tick after another request changes nothing.
        /// </summary>
        protected void sendRN_Enlapsed(object sender, ElapsedEventArgs e)
        {
            timerRN.Stop();
            System.Console.WriteLine("RN NO REPLY");
            Activity.RunOnUiThread(() => {
                if (lastIOTCommand == IOTCommand.VerifyRN)
                {
                    GlobalValues.HideWait();
                    StatoRootNode(false);
                }
            });
        }

        /// <summary>
        /// Tag 0 means hidden: a click shows the text and sets the tag to 1, and tag 1 hides the
        /// text again and sets 0. The eye icon follows the state.
        /// </summary>
        private void EyePasswordClicked(Button btn, EditText txt)
        {
            if ((int)btn.Tag == 0)
            {
                btn.Tag = 1;
                btn.SetBackgroundResource(Resource.Drawable.eye_on);
                txt.TransformationMethod = HideReturnsTransformationMethod.Instance;
            }
            else
            {
                btn.Tag = 0;
                btn.SetBackgroundResource(Resource.Drawable.eye_off);
                txt.TransformationMethod = PasswordTransformationMethod.Instance;
            }
        }

        /// <summary>
        /// Called when the retries run out. For the AP, the link is also closed before the status
        /// is shown; for the root node, only the status changes.
        /// </summary>
        private void DeviceNonTrovato()
        {

            Activity.RunOnUiThread(() => {
                if (lastIOTCommand == IOTCommand.VerifyAP)
                {
                    Disconnetti();
                    StatoAccessPoint(false,null,null);
                }
                else if (lastIOTCommand == IOTCommand.VerifyRN)
                {
                    StatoRootNode(false);
                }
            });
        }

        /// <summary>
        /// Turns off the mute check and the wait, then shows a dialog. Its OK sets STEP to -1, so
        /// GoToNextStep restarts at step 0, the WIFI screen, which clears the device list, the ids
        /// and the retry state.
        /// </summary>
        private void ErroreSettaggioDevice(int resource)
        {
            eldadex.EnableCheckMuto(false);
            GlobalValues.HideWait();
            Activity.RunOnUiThread(() => {
                AndroidX.AppCompat.App.AlertDialog.Builder builder;
                builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity, Resource.Style.DominaDialogPlusStyle);
                builder.SetTitle("Attenzione");
                builder.SetMessage(Resources.GetString(resource) + "\nE' necessario ricominciare la configurazione dei device.");
                builder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                    STEP = -1;
                    GoToNextStep();
                });
                builder.Show();
            });
        }

        /// <summary>
        /// OK advances to the next step; Cancel leaves the user on the list.
        /// </summary>
        private void DialogoConfermaDevice(int resource)
        {
            Activity.RunOnUiThread(() => {
                AndroidX.AppCompat.App.AlertDialog.Builder builder;
                builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity, Resource.Style.DominaDialogPlusStyle);
                builder.SetTitle(Resources.GetString(Resource.String.titolo_conferma));         
                builder.SetMessage(Resources.GetString(resource));            
                builder.SetPositiveButton(Resources.GetString(Resource.String.Ok), (senderAlert, args) =>
                {
                    GoToNextStep();
                });
                builder.SetNegativeButton(Resources.GetString(Resource.String.Cancel), (senderAlert,args) => {}); 
                builder.Show();
            });
        }

        /// <summary>
        /// These three helpers show their toast from the UI thread, so timers and background tasks
        /// can call them.
        /// </summary>
        private void ErroreWifiNonTrovate()
        {
            Activity.RunOnUiThread(() => {
                ConnectionSupport.MakeToast(Resource.String.msg_wifi_not_found);
            });
        }

        private void ErrorePermessi()
        {
            Activity.RunOnUiThread(() => {
                ConnectionSupport.MakeToast(Resource.String.msg_permission_not_granted);
            });
        }

        private void ErroreWiFi()
        {
            Activity.RunOnUiThread(() => {
                ConnectionSupport.MakeToast(Resource.String.msg_connect_ssid);
            });
        }

        /// <summary>
        /// When found: primary colour, the AP MAC in brackets, and the verify button hidden. When
        /// not found: error colour, the verify button shown again, and the text chosen in order: an
        /// IP list means a different IoT network, else a MAC means a different network, else plain
        /// not found.
        /// </summary>
        public void StatoAccessPoint(bool trovato, string MACAddress, List<string> ip_address)
        {
            Activity.RunOnUiThread(() => {
                viewAPStatus.Visibility = ViewStates.Visible;
                btnVerifyAP.Visibility = ViewStates.Gone;
                TextView txtRuolo = viewAPStatus.FindViewById<TextView>(Resource.Id.txtStatus1);
                TextView txtStatus = viewAPStatus.FindViewById<TextView>(Resource.Id.txtStatus2);
                LinearLayout wizard = viewAPStatus.FindViewById<LinearLayout>(Resource.Id.wizardRuolo);
                if (trovato)
                {
                    TypedValue colore_primario = APPTheme.GetProperty(Activity, Resource.Attribute.colorPrimary);
                    txtRuolo.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    wizard.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.circle_greenblue));
                    txtStatus.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    txtRuolo.Text = Resources.GetString(Resource.String.found_AP);
                    btnVerifyAP.Visibility = ViewStates.Gone;
                    txtStatus.Text = "(" + ParAPID + ")";
                    txtStatus.Visibility = ViewStates.Visible;
                }
                else
                {
                    TypedValue colore_primario = APPTheme.GetProperty(Activity, Resource.Attribute.colorPrimaryError);
                    txtRuolo.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    wizard.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.circle_grayblue));
                    txtStatus.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    if (ip_address != null)
                    {
                        txtRuolo.Text = Resources.GetString(Resource.String.different_IOT_network);
                        txtStatus.Text = "(" + string.Join(",", ip_address) + ")";
                        txtStatus.Visibility = ViewStates.Visible;
                    }
                    else if (MACAddress != null)
                    {
                        txtRuolo.Text = Resources.GetString(Resource.String.different_network);
                        txtStatus.Text = "(" + MACAddress + ")";
                        txtStatus.Visibility = ViewStates.Visible;
                    }
                    else
                    {
                        txtRuolo.Text = Resources.GetString(Resource.String.not_found_AP);
                        txtStatus.Text = "";
                        txtStatus.Visibility = ViewStates.Gone;
                    }
                    btnVerifyAP.Visibility = ViewStates.Visible;
                }
                // bool.ToString gives "True" or "False", and only "True" enables the Next button.
                btnWIFINext.Tag = trovato.ToString() ?? "";
                SetNextButtonColor(btnWIFINext);
            });
        }

        /// <summary>
        /// Same layout as StatoAccessPoint, but with one not-found text. The found text shows
        /// ParRNID, so that field must be set before this call.
        /// </summary>
        public void StatoRootNode(bool trovato)
        {
            Activity.RunOnUiThread(() => {
                viewRNStatus.Visibility = ViewStates.Visible;
                btnVerifyRN.Visibility = ViewStates.Gone;
                TextView txtRuolo = viewRNStatus.FindViewById<TextView>(Resource.Id.txtStatus1);
                TextView txtStatus = viewRNStatus.FindViewById<TextView>(Resource.Id.txtStatus2);
                LinearLayout wizard = viewRNStatus.FindViewById<LinearLayout>(Resource.Id.wizardRuolo);
                if (trovato)
                {
                    TypedValue colore_primario = APPTheme.GetProperty(Activity, Resource.Attribute.colorPrimary);
                    txtRuolo.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    wizard.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.circle_greenblue));
                    txtStatus.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    txtRuolo.Text = Resources.GetString(Resource.String.found_RN);
                    btnVerifyRN.Visibility = ViewStates.Gone;
                    txtStatus.Text = "(" + ParRNID + ")";
                    txtStatus.Visibility = ViewStates.Visible;
                }
                else
                {
                    TypedValue colore_primario = APPTheme.GetProperty(Activity, Resource.Attribute.colorPrimaryError);
                    txtRuolo.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    wizard.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.circle_grayblue));
                    txtStatus.SetTextColor(Android.Graphics.Color.ParseColor(colore_primario.String.ToString()));
                    txtRuolo.Text = Resources.GetString(Resource.String.not_found_RN);
                    btnVerifyRN.Visibility = ViewStates.Visible;
                    txtStatus.Text = "";
                    txtStatus.Visibility = ViewStates.Gone;
                }
                btnRNNext.Tag = trovato.ToString() ?? "";
                SetNextButtonColor(btnRNNext);
            });
        }

        /// <summary>
        /// The button looks enabled only when its tag is exactly "True", matching the check in the
        /// Next click handlers.
        /// </summary>
        public void SetNextButtonColor(Button button)
        {
            if ((string)button.Tag == "True")
            {
                button.SetBackgroundResource(Resource.Drawable.buttonnext);
              
            }
            else
            {
                button.SetBackgroundResource(Resource.Drawable.buttonnext_off);
            }
        }

        /// <summary>
        /// Refreshes the list and its labels. It hides the confirm button when the list is empty,
        /// so an empty list cannot be confirmed.
        /// </summary>
        private void ReloadData()
        {
            Activity.RunOnUiThread(() => {
                wizardAdapter.notify(Activity, ParDeviceList);
                LabelConfirm();
                Button btnConferma = viewListConfirm.FindViewById<Button>(Resource.Id.btnListConfirm);
                if (ParDeviceList.Count == 0)
                {
                    btnConferma.Visibility = ViewStates.Gone;
                }
                else
                {
                    btnConferma.Visibility = ViewStates.Visible;
                }

            });
        }


        /// <summary>
        /// Rebuilds the shared list from the address book each time, so deletions show and the
        /// positions match the book that OnClickItem reads.
        /// </summary>
        private void ReloadDataImpiantiEsistenti()
        {
            Activity.RunOnUiThread(() => {
                ParImpiantoEsistenteList.Clear();
                List<deviceInfoIOT> impianti = AddressBookManager.GetIOTBook();
                foreach (deviceInfoIOT impianto in impianti)
                {
                    ParImpiantoEsistenteList.Add(impianto);
                }

                wizardImpiantoEsistenteAdapter.notify(Activity, ParImpiantoEsistenteList);

            });
        }

        /// <summary>
        /// Counts on the calling thread and only writes the label on the UI thread. The label shows
        /// the selection count after its text prefix.
        /// </summary>
        private void CountDevice()
        {

            int count = 0;
            foreach (var n in ParDeviceList)
            {
                IoTDevice d = (IoTDevice)n;
                if (d.Selected)
                {
                    count++;
                }
            }
            Activity.RunOnUiThread(() => {
                lblNumDeviceCheck.Text = Resources.GetString(Resource.String.lstdevice_select) + count.ToString();
            });
        }
        /// <summary>
        /// For a new installation no device, one device, two devices, and any other count each get
        /// their own text. An existing installation gets one text, or the no-device one.
        /// </summary>
        private void LabelConfirm()
        {

            // CountDevice runs inside this UI block and posts its own label update.
            Activity.RunOnUiThread(() => {
                CountDevice();
                lblNumDevice.Text = Resources.GetString(Resource.String.lstdevice_total) + ParDeviceList.Count.ToString();


           
                if (ParNuovoImpianto)
                {  
                    if(ParDeviceList.Count == 0)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.confirm_first1_no);
                    }
                    else  if (ParDeviceList.Count == 1)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.confirm_first1_1);
                    }
                    else if (ParDeviceList.Count  == 2)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.confirm_first1_3);
                    }
                    else
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.confirm_first1_4);
                    }
                } else
                {
                    if (ParDeviceList.Count == 0)
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.confirm_first1_no);
                    }
                    else
                    {
                        lblConfirm.Text = Resources.GetString(Resource.String.confirm_first2_1);
                    }
                }
            });
        }

        /// <summary>
        /// STEP moves forward by one. The screen shown depends on the answers given so far, as
        /// mapped in AlgoritmoNext.
        /// </summary>
        public void GoToNextStep()
        {
            STEP++;
            AlgoritmoNext(STEP);
        }

        /// <summary>
        /// Clamps at 0, so going back from the first step shows the WIFI screen again.
        /// </summary>
        public void GotoPrevStep()
        {
            STEP--;
            if (STEP < 0)
            { STEP = 0; }
            AlgoritmoNext(STEP);
        }

        /// <summary>
        /// Hides every screen, resets the title and canClose, and then shows one. It runs through
        /// RunOnUiThread, so reply handlers and timers can call it.
        /// </summary>
        public void Step(int step_attuale)
        {
            Activity.RunOnUiThread(() => {
                viewAP.Visibility = ViewStates.Gone;
                viewWIFI.Visibility = ViewStates.Gone;
                viewOtherDevice.Visibility = ViewStates.Gone;
                viewRN.Visibility = ViewStates.Gone;
                viewListDevice.Visibility = ViewStates.Gone;
                viewListConfirm.Visibility = ViewStates.Gone;
                viewRouter.Visibility = ViewStates.Gone;
                viewSSID.Visibility = ViewStates.Gone;
                viewFinal.Visibility = ViewStates.Gone;
                viewPiuDispositivi.Visibility = ViewStates.Gone;
                viewImpiantiEsistenti.Visibility = ViewStates.Gone;

                lblTitolo.Text = Resources.GetString(Resource.String.TitleWizardIOT);

                canClose = false;

                switch (step_attuale)
                {
                    case (int)IOTView.ViewImpiantiEsistenti:
                        viewImpiantiEsistenti.Visibility = ViewStates.Visible;
                        break;
                    case (int)IOTView.ViewWIFI:

                        // Returning here resets the whole session. The link and the pong timer
                        // stop, the Par fields are refilled from deviceEsistente or cleared, and
                        // the retry state is reset. ParNomeImpianto keeps its current value when
                        // there is no saved installation.
                        timerPong.Stop();
                        Disconnetti();

                        ParSSID = deviceEsistente != null? deviceEsistente.Ssid :"";
                        ParPWD = deviceEsistente != null ? deviceEsistente.Pwd : "";
                        ParMeshID = deviceEsistente != null ? deviceEsistente.MeshID : "";
                        ParMeshIDEsistente = deviceEsistente != null ? deviceEsistente.MeshID : "";
                        ParIPAddress = deviceEsistente != null ? deviceEsistente.IpAddress : "";
                        ParHasRouter = deviceEsistente != null ? deviceEsistente.HasRouter : false;
                        ParRNMac = deviceEsistente != null ? deviceEsistente.RNMac : "";
                        ParNomeImpianto = deviceEsistente != null ? deviceEsistente.NomeImpianto : ParNomeImpianto;

                        ParDeviceList.Clear();


                        ParAPID = "";
                        ParRNID = "";


                        canClose = true;
                        errLastDevice = false;
                        lastDeviceName = "";
                        CurRetryConfig = 0;
                        RetryLastCommand = null;

                        viewAPStatus.Visibility = ViewStates.Gone;
                        btnVerifyAP.Visibility = ViewStates.Visible;
                        btnWIFINext.Tag = "";
                        SetNextButtonColor(btnWIFINext);

                        string helpText = "";
                        TextView lblNoRouter = viewWIFI.FindViewById<TextView>(Resource.Id.lblnoRouter);
                        // New and existing installations get different help text on this screen.
                        if (ParNuovoImpianto)
                        {
                            helpText = string.Format(Resources.GetString(Resource.String.noRouterText1));
                        }
                        else
                        {
                            helpText = string.Format(Resources.GetString(Resource.String.noRouterText3));
                        }
                        // The highlight token in the text is replaced with a theme colour before
                        // the text is parsed as HTML.
                        helpText = applyBlueStringColor(helpText);

                        lblNoRouter.SetText(Html.FromHtml(helpText), TextView.BufferType.Spannable);


                        viewWIFI.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewOtherDevice:
                        viewOtherDevice.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewRN:

                        viewRNStatus.Visibility = ViewStates.Gone;
                        btnVerifyRN.Visibility = ViewStates.Visible;

                        string helptextrn = string.Format(Resources.GetString(Resource.String.txt_checkrootnode));
                        helptextrn = applyBlueStringColor(helptextrn);
                        lblRN.SetText(Html.FromHtml(helptextrn), TextView.BufferType.Spannable);
                        btnRNNext.Tag = "";

                        SetNextButtonColor(btnRNNext);
                        viewRN.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewListDevice:
                        viewListDevice.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewListConfirm:
                        // Opening this screen requests the device list; the list reply handler
                        // fills it.
                        Comandi(IOTCommand.DeviceList);
                        viewListConfirm.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewRouter:
                        viewRouter.Visibility = ViewStates.Visible;
                        break;


                    case (int)IOTView.ViewSSID:

                        TextView txInfo = viewSSID.FindViewById<TextView>(Resource.Id.txtInfoSSID);
                        ImageView imgSSID = viewSSID.FindViewById<ImageView>(Resource.Id.imgSSID);


                        if (ParHasRouter)
                        {
                            // With a router, the fields start empty and the scanned-network picker
                            // is offered.
                            txtSSID.Text = "";
                            txtPWD.Text = "";
                            txtPWDConfirm.Text = "";
                            txInfo.SetText(Resource.String.ssid_with_router);
                            btnWifiSelect.Visibility = ViewStates.Visible;
                            TypedValue colore_ok = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.onOffOn);
                            imgSSID.SetImageResource(colore_ok.ResourceId);
                        }
                        else
                        {
                            // Without a router, the SSID is suggested from the AP MAC. For
                            // example, "aa:bb:cc:dd:ee:ff" keeps "ee:ff", drops the colon, becomes
                            // "AVE_eeff" and is shown as "AVE_EEFF". An AP id of 5 characters or
                            // fewer leaves the field empty.
                            string shortBarCode = "";
                            if (ParAPID.Length > 5)
                            {
                                shortBarCode = ParAPID.Substring(ParAPID.Length - 5);
                                shortBarCode = "AVE_" + shortBarCode.Replace(":", "");
                            }
                            txtSSID.Text = shortBarCode.ToUpper();
                            txtPWD.Text = "";
                            txtPWDConfirm.Text = "";
                            txInfo.SetText(Resource.String.ssid_no_router);
                            TypedValue colore_ok = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.IOT);
                            imgSSID.SetImageResource(colore_ok.ResourceId);
                            btnWifiSelect.Visibility = ViewStates.Gone;
                        }
                        viewSSID.Visibility = ViewStates.Visible;
                        break;


                    case (int)IOTView.ViewFinal:

                        // The installation is saved as soon as this screen opens. btnFinalAddAP
                        // may save it again with the address it finds.
                        timerPong.Stop();

                        SaveImpianto();

                        canClose = true;
                        TextView lblFinalInfo = viewFinal.FindViewById<TextView>(Resource.Id.lblFinalok);
                        // string.Format is called with no arguments on the resource text, and the
                        // placeholder is replaced by hand afterwards, so the SSID may hold braces.
                        var format = Resources.GetString(Resource.String.configuration_terminated);

                        var finalText = string.Format(format).Replace("%1$s", "\"" + ParSSID + "\"");
                        if (errLastDevice)
                        {
                            // The extra line names the device after which the link went mute, so
                            // the user knows which device may need attention.
                            finalText += "<br/><br/>" + Resources.GetString(Resource.String.end_progress_problem).Replace("%1$s", lastDeviceName) + "\n";
                        }

                        lblFinalInfo.SetText(Html.FromHtml(finalText), TextView.BufferType.Spannable);

                        

                        
                        // Prepared now but kept hidden; btnFinalAddAP shows it when the search
                        // fails. Both placeholders take the SSID.
                        var finalerror = Resources.GetString(Resource.String.final_not_found_message_ssid).Replace("%1$s", ParSSID).Replace("%2$s", ParSSID);
                        lblFinalError.Text = finalerror; 

                        lblFinalError.Visibility = ViewStates.Gone;
                        viewFinal.Visibility = ViewStates.Visible;
                        break;

                    case (int)IOTView.ViewImpiantiPiuDispositivi:
                        viewPiuDispositivi.Visibility = ViewStates.Visible;
                        break;
                }
            });
        }


        private void AlgoritmoNext(int step_attuale)
        {  
            STEP = step_attuale;
            // New installation. Without other devices: 0 WIFI, 1 other-device question, 2 list
            // confirm, 3 router, 4 SSID, 5 final. With other devices: 0 WIFI, 1 question, 2 RN
            // check, 3 search question, 4 list confirm, 5 router, 6 SSID, 7 final. Steps past the
            // end of a route show nothing. The router answer does not change the route here; Step
            // applies it on the SSID screen.
            if (ParNuovoImpianto)
            {
                LabelConfirm();
                switch (STEP)
                {
                    case 0:
                        Step((int)IOTView.ViewWIFI);
                        break;
                    case 1:
                        Step((int)IOTView.ViewOtherDevice);
                        break;
                    case 2:
                        if (ParAltroDispositivo)
                        {
                            Step((int)IOTView.ViewRN);
                        }
                        else
                        {
                            Step((int)IOTView.ViewListConfirm);
                        }
                        break;
                    case 3:
                        if (ParAltroDispositivo)
                        {
                            Step((int)IOTView.ViewListDevice);
                        }
                        else
                        {
                            Step((int)IOTView.ViewRouter);
                        }
                        break;
                    case 4:
                        if (ParAltroDispositivo)
                        {
                            Step((int)IOTView.ViewListConfirm);
                        } else
                        {
                            if (ParHasRouter)
                            {
                                Step((int)IOTView.ViewSSID);
                            } else
                            {
                                Step((int)IOTView.ViewSSID);
                            }
                        }
                        break;
                    case 5:
                        if (ParAltroDispositivo)
                        {
                            Step((int)IOTView.ViewRouter);
                        } else
                        {
                            Step((int)IOTView.ViewFinal);
                        }
                        break;
                    case 6:
                        if (ParAltroDispositivo)
                        {
                            if(ParCercaDispositivi)
                            {
                                Step((int)IOTView.ViewSSID);
                            } else
                            {
                                if (ParHasRouter)
                                {
                                    Step((int)IOTView.ViewSSID);
                                }
                                else
                                {
                                    Step((int)IOTView.ViewSSID);
                                }
                            }
                        }
                        break;
                    case 7:
                        if (ParAltroDispositivo)
                        {
                            Step((int)IOTView.ViewFinal);
                        }
                        break;
                }
            }
            else
            {
                // Existing installation: 0 WIFI, 1 list confirm. With a router, step 2 sends the
                // configuration queue and step 3 is final. Without one, step 2 asks about more
                // devices, step 3 sends the queue and step 4 is final. A step that sends the queue
                // shows no new screen; the fix reply advances from there.
                LabelConfirm();
                switch (STEP)
                {
                    case 0:
                        Step((int)IOTView.ViewWIFI);
                        break;
                    case 1:
                        Step((int)IOTView.ViewListConfirm);
                        break;
                    case 2:
                        if (ParHasRouter)
                        {
                            Comandi(IOTCommand.ConfirmList);
                        } else
                        {
                            Step((int)IOTView.ViewImpiantiPiuDispositivi);
                        }
                        break;
                    case 3:
                        if (ParHasRouter)
                        {
                            Step((int)IOTView.ViewFinal);
                        }
                        else
                        {
                            Comandi(IOTCommand.ConfirmList);
                        }
                        break;
                    case 4:
                        Step((int)IOTView.ViewFinal);
                        break;
                }
            }          
        }


        private void Disconnetti()
        {
            // The pong timer stops too, since each tick would otherwise call Comandi, and Comandi
            // connects before sending.
            timerPong.Stop();            
            eldadex.Disconnect();
        }

       


        /// <summary>
        /// Every command first calls ConnectEvent with 4000 as its limit. If that fails, the link
        /// is closed, the limit becomes MAX_TENTATIVI_CONNECT and a failed try is counted,
        /// whichever command was asked for.
        /// </summary>
        public void Comandi(IOTCommand comando)
        {
            System.Console.WriteLine("ATTIVAZIONE COMANDO: " + comando.ToString());
            bool success = eldadex.ConnectEvent(null,4000);
            if (!success)
            {
                Disconnetti();
                this.num_tentativo_massimo = MAX_TENTATIVI_CONNECT;
                NuovoTentativo();
            }
            else
            {
                switch (comando)
                {
                    case IOTCommand.Disconnect:
                        System.Console.WriteLine("Disconnessione");
                        eldadex.Disconnect();
                        break;

                    case IOTCommand.VerifyAP:
                        System.Console.WriteLine("Verifica AP");
                        success = eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.AP));
                        if (!success)
                        {
                            NuovoTentativo();
                        }
                        break;

                    case IOTCommand.VerifyRN:
                        System.Console.WriteLine("Verifica RN");

                        // timerRN restarts only after a successful send, so the 8 s no-reply limit
                        // counts from the latest request.
                        timerRN.Stop();
                        success = eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(MeshDevice.RN));
                        if (!success)
                        {
                            NuovoTentativo();
                        }
                        else
                        {
                            timerRN.Start();
                        }
                        break;

                    case IOTCommand.DeviceList:
                        System.Console.WriteLine("DEVICE LIST");
                        // The timer starts before the send, so a list that never completes still
                        // closes the wait after 20 s. A failed send stops it at once.
                        timerListaDispositivi.Start();
                        success = eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_GetDeviceList());              
                        if (!success)
                        {
                            timerListaDispositivi.Stop();
                            GlobalValues.HideWait();
                        }
                        break;

                    case IOTCommand.ConfirmList:
                        System.Console.WriteLine("CONFIRM LIST DEI DEVICE");
                        // Builds the whole queue first, then lets timerConfigurazione send it one
                        // message at a time.
                        GlobalValues.ShowWait(Resources.GetString(Resource.String.waiting_confirm_list));
                        GlobalValues.WaitingMessage(Resources.GetString(Resource.String.waiting_confirm_list),0);
                        int num_current = 0;
                        int num_total = 0;
                        ParArrayConfirmCommand.Clear();


                        // Each selected device counts once, and a selected AP counts twice because
                        // it also gets a fix message. For one AP and two nodes selected, num_total
                        // is 4.
                        for (int i = 0; i < ParDeviceList.Count; i++)
                        {
                            IoTDevice d = (IoTDevice)ParDeviceList[i];
                            if (d.Selected)
                            {
                                num_total++;
                                if(d.Mesh == "AP")
                                {
                                    num_total++;
                                }
                            }
                        }

                        // Nodes come first, then the root node, then the AP, so the AP is changed
                        // last. In the example above, the nodes show 25% and 50%, the AP confirm
                        // shows 75%, and its fix shows 100%.
                        for (int m = 1; m <= 3; m++)
                        { 
                            string meshRole = "N";
                            MeshDevice meshDevice = MeshDevice.N;
                            if (m == 2)
                            {
                                meshRole = "RN";
                                meshDevice = MeshDevice.RN;
                            }
                            else if (m == 3)
                            {
                                meshRole = "AP";
                                meshDevice = MeshDevice.AP;
                            }

                            for (int i = 0; i < ParDeviceList.Count; i++)
                            {                 
                                IoTDevice d = (IoTDevice)ParDeviceList[i];
                                if (d.Mesh == meshRole && d.Selected)
                                {
                                    num_current++;
                                    var mac = "";
                                    // Only plain nodes carry their MAC in the confirm message; the
                                    // root node and the AP get an empty string.
                                    if (meshRole == "N")
                                    {
                                        mac = d.Mac.TrimEnd();
                                    }

                                    System.Console.WriteLine("Confirm "+meshRole);
                                    // A saved installation's mesh id takes priority, so the
                                    // devices join the existing mesh.
                                    var meshId = ParMeshID;
                                    if (ParMeshIDEsistente.Length > 0)
                                    {
                                        meshId = ParMeshIDEsistente;
                                    }

                                    int progress = (num_current*100)/num_total;

                                    bool retry = false;
                                    string progressText = "\n" + progress.ToString() + "%";
                                    ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, Resources.GetString(Resource.String.waiting_confirm_device)+ meshRole + " - " + d.Name  + " - "+ progressText, progress, eldadex.dominaPlus.CreateMessage_IOT_ConfirmDevice(meshDevice, mac, ParSSID, ParPWD, meshId, d.Name, d.Addr, d.Uid),d.Name));

                                    // How the AP is fixed. New installation with other devices:
                                    // node with a router, AP without. New installation alone: root
                                    // node with a router, AP without. Existing installation: node
                                    // with a router; without one, node if it has more devices,
                                    // else root node. The branches that keep it AP or make it root
                                    // node also record its MAC as ParRNMac.
                                    if (d.Mesh == "AP")
                                    {
                                        if (ParNuovoImpianto)
                                        {
                                            if (ParAltroDispositivo)
                                            {
                                                if (ParHasRouter)
                                                {
                                                    System.Console.WriteLine("FIX AP as NODE");
                                                    ParArrayConfirmCommand.Add( new Tuple<bool, string, int, byte[], string>(retry,GetString(Resource.String.fixapin) + " AP " + GetString(Resource.String.configured_as) + " NODO "+d.Name+ ": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.N), d.Name));
                                                }
                                                else
                                                {
                                                    System.Console.WriteLine("AP REMAIN AP");
                                                    ParRNMac = d.Mac.TrimEnd();
                                                    ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, GetString(Resource.String.fixapin) + "  AP " + GetString(Resource.String.configured_as) + " ACCESS_POINT " + d.Name + ": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.AP), d.Name));
                                                }
                                            } else
                                            {
                                                if (ParHasRouter)
                                                {
                                                    ParRNMac = d.Mac.TrimEnd();
                                                    System.Console.WriteLine("FIX AP as ROOT NODE");
                                                    ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, GetString(Resource.String.fixapin) + "  AP " + GetString(Resource.String.configured_as) + " ROOT NODE "+d.Name+": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.RN), d.Name));
                                                }
                                                else
                                                {
                                                    System.Console.WriteLine("AP REMAIN AP");
                                                    ParRNMac = d.Mac.TrimEnd();
                                                    ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, GetString(Resource.String.fixapin) + "  AP " + GetString(Resource.String.configured_as) + " ACCESS_POINT " + d.Name + ": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.AP), d.Name));
                                                }
                                            }
                                          
                                        }
                                        else
                                        {
                                            if (ParHasRouter)
                                            {
                                                System.Console.WriteLine("FIX AP as NODE");
                                                ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, GetString(Resource.String.fixapin) + "  AP " + GetString(Resource.String.configured_as) + " NODO "+d.Name+ ": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.N), d.Name));
                                            }
                                            else
                                            {
                                                if (ParEsistentePiuDispositivi)
                                                {
                                                    System.Console.WriteLine("FIX AP as NODE");
                                                    ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, GetString(Resource.String.fixapin) + " AP " + GetString(Resource.String.configured_as) + " NODO "+d.Name+": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.N), d.Name));
                                                }
                                                else
                                                {
                                                    System.Console.WriteLine("FIX AP as ROOT NODE");
                                                    ParRNMac = d.Mac.TrimEnd();
                                                    ParArrayConfirmCommand.Add(new Tuple<bool, string, int, byte[], string>(retry, GetString(Resource.String.fixapin) + "  AP " + GetString(Resource.String.configured_as) + " ROOT NODE "+ d.Name+": 100%", 100,
                                                                                              eldadex.dominaPlus.CreateMessage_IOT_FixDeviceAs(MeshDevice.RN), d.Name));
                                                }
                                                
                                            }
                                        }
                                    }
                                }
                            }
                        }

                        // The mute check is turned on before the first send; the mute handler then
                        // resends RetryLastCommand or gives up.
                        eldadex.EnableCheckMuto(true);
                        timerConfigurazione.Start();
                        break;

                    case IOTCommand.Pong:
                        System.Console.WriteLine("PONG");
                        // Sends a PONG message with an empty body through the link.
                        eldadex.CallEvent(eldadex.dominaPlus.EncapsulateMessage("PONG", ""));
                        break;

                    case IOTCommand.CheckCredential:
                        System.Console.WriteLine("CHECK CREDENTIAL");
                        // AP firmware older than the threshold skips the check and goes straight
                        // to the queue; the return avoids also running the check below.
                        if (ParFwAP < GlobalValues.MIN_IOT_FW_CREDENTIAL_CHECK)
                        {
                            Comandi(IOTCommand.ConfirmList);
                            return;
                        }
                        // The mute check is off during the credential check. The 20 s timer and
                        // the reply handler decide what follows.
                        eldadex.EnableCheckMuto(false);
                        timerCheckCredentials.Start();
                        GlobalValues.ShowWait(Resources.GetString(Resource.String.waiting_credential_check));
                        eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_CredentialsCheck(ParSSID,ParPWD));
                        break;
                }
            }   
        } 

        private void launchConfig()
        {         
        }

        /// <summary>
        /// AP found: the mesh id is built from its MAC, the MAC is stored, found is shown and the
        /// pong timer starts. AP not found is reported at once, with no retry. RN not found counts
        /// a failed try instead. Replies for a plain node only close the wait.
        /// </summary>
        private void myMessageReceived_iot_VerifyPresenceOf(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_VerifyPresenceOf e)
        {
            switch (e.dest)
            {
                case MeshDevice.AP:
                    if (e.result == true)
                    {
                        GlobalValues.HideWait();
                        ParMeshID = createMeshId(e.macAddr.TrimEnd());
                        ParAPID = e.macAddr.TrimEnd();
                        this.StatoAccessPoint(true, e.macAddr, null);
                        timerPong.Start();
                    }
                    else
                    {
                        GlobalValues.HideWait();
                        this.StatoAccessPoint(false, e!=null? e.macAddr : null, null);
                    }
                    break;

                case MeshDevice.RN:
                    timerRN.Stop();
                    if (e.result == true)
                    {
                        GlobalValues.HideWait();
                        ParRNID = e.macAddr.TrimEnd();
                        this.StatoRootNode(true);
                    }
                    else
                    {
                        NuovoTentativo();
                    }
                    break;

                case MeshDevice.N:
                    GlobalValues.HideWait();
                    break;
            }
        }


        /// <summary>
        /// Seconds, minutes and hours as two lowercase hex digits, followed by the MAC from index 8
        /// on. At 14:05:30 with "AA:BB:CC:DD:EE:FF" this gives "1e:05:0e" plus ":DD:EE:FF", which
        /// is "1e:05:0e:DD:EE:FF". The MAC needs at least 8 characters.
        /// </summary>
        private string createMeshId(string macAddr)
        {
            DateTime dt = DateTime.Now;
            string h = dt.Hour.ToString("x02");
            string m = dt.Minute.ToString("x02");
            string s = dt.Second.ToString("x02");
            return s+":"+m+":"+h+macAddr.Substring(8);
        }




        /// <summary>
        /// Counts one failed attempt. With a limit of 2 this gives two tries: the first failure
        /// schedules a resend after INTERVALLO_TENTATIVI ms, the second gives up and reports not
        /// found. Returns true only when a resend is scheduled. The timer resends only VerifyAP and
        /// VerifyRN, picked by lastIOTCommand.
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
        /// The address list makes StatoAccessPoint show the different-IoT-network text with those
        /// addresses.
        /// </summary>
        private void MessageReceived_iot_NotifyConnNotAvailable(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_NotifyConnNotAvailable e)
        {
            GlobalValues.HideWait();
            StatoAccessPoint(false, null, e.ip_addresses);
        }

        /// <summary>
        /// SsidFound moves straight on to the configuration queue; each known error code gets its
        /// own toast. A false result means the network was not found.
        /// </summary>
        private void myMessageReceived_iot_CredentialCheck(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_CredentialsCheck e)
        {
            timerCheckCredentials.Stop();
            if(e.result)
            {
                if (e.check_result == CredentialsCheckResults.SsidFound)
                {
                    Comandi(IOTCommand.ConfirmList);
                }
                else if (e.check_result == CredentialsCheckResults.ErrSsidIsApRoleName)
                {
                    ErroreSSIDPassword(Activity, Resource.String.error_credential_recommended_name);
                }
                else if (e.check_result == CredentialsCheckResults.ErrSsidSizeError)
                {
                    ErroreSSIDPassword(Activity, Resource.String.error_credential_ssid_size);
                }
                else if (e.check_result == CredentialsCheckResults.ErrPasswordSizeError)
                {
                    ErroreSSIDPassword(Activity, Resource.String.error_credential_password_size);
                }
            } else
            {
                ErroreSSIDPassword(Activity, Resource.String.error_credential_not_found);
            }
        }

        /// <summary>
        /// String.Format with no arguments returns the resource text as it is. The toast is shown
        /// from the UI thread of the given activity.
        /// </summary>
        public void ErroreSSIDPassword(FragmentActivity activity, int resource)
        {
            activity.RunOnUiThread(() => {
                GlobalValues.HideWait();
                var errore = string.Format(Resources.GetString(resource));
                ConnectionSupport.MakeToast(errore);
            });
        }

        /// <summary>
        /// A missing reply or an unknown uid stops the configuration with an error dialog. A known
        /// device resets the mute retry count and stores its result.
        /// </summary>
        private void myMessageReceived_iot_ConfirmDevice(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_ConfirmDevice e)
        {
            if (e == null)
            {
                ErroreSettaggioDevice(Resource.String.error_confidentemente);
            }
            else
            {
                System.Console.WriteLine("CERCO PER : " + e.uid);               
                IoTDevice d = FindDevice(e.uid);
                if (d == null)
                {
                    ErroreSettaggioDevice(Resource.String.error_deviceonoffline);
                }
                else
                { 
                    CurRetryConfig = 0;
                    switch (e.dest)
                    {
                        case MeshDevice.AP:
                        case MeshDevice.RN:
                        case MeshDevice.N:
                            if (e.dest == MeshDevice.RN)
                            {
                                ParRNMac = d.Mac.TrimEnd();
                            }
                            System.Console.WriteLine("CONFIRM "+d.Mesh + ":" + e.macAddr + " " + e.mesh_id+ " " + e.ssid);
                            // ConfigureStatus 1 means success and 0 failure. ReloadData redraws
                            // the list after the status is set.
                            d.ConfigureStatus = e.result == true ? 1 : 0;
                            System.Console.WriteLine("Configurazione " + e.name + " " + (d.ConfigureStatus == 1 ? "OK" : "KO"));


                            if (d.ConfigureStatus != 1)
                            {
                               
                                ErroreSettaggioDevice(Resource.String.error_deviceonoffline);
                            } else
                            {
                                // Success starts the 4 s timer again, which sends the next queued
                                // message; this is how the queue moves forward.
                                timerConfigurazione.Start();
                            }
                            ReloadData();
                            break;
                        default:
                            ErroreSettaggioDevice(Resource.String.error_configdevice);
                            break;
                    }
                }             
            }
        }


        /// <summary>
        /// Compares the trimmed uid with each listed device and returns the first match. A null
        /// uid, or no match, gives null.
        /// </summary>
        public IoTDevice FindDevice(string uid)
        {
            if (uid == null)
            {
                return null;
            }
            for (int k = 0; k < ParDeviceList.Count; k++)
            {
                if (((IoTDevice)ParDeviceList[k]).Uid.TrimEnd() == uid.TrimEnd())
                {
                    return (IoTDevice)ParDeviceList[k];
                }
            }  
            return null;
        }

        /// <summary>
        /// Any fix reply ends the configuration. The mute check turns off, and after a 5 s pause on
        /// the thread that raised the event, success moves to the next step while failure restarts
        /// the wizard.
        /// </summary>
        private void myMessageReceived_iot_FixDeviceAs(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_FixDeviceAs e)
        {
            eldadex.EnableCheckMuto(false);
            if (e==null)
            {
                ErroreSettaggioDevice(Resource.String.error_confidentemente);
            }
            else
            {
                switch (e.dest)
                {
                    case MeshDevice.AP:
                    case MeshDevice.RN:
                    case MeshDevice.N:
                        try
                        {
                            System.Threading.Thread.Sleep(5000);
                        }
                        catch (System.Exception)
                        {

                        }
                        System.Console.WriteLine("Fix Finale:" + e.result.ToString());
                        if (e.result == true)
                        {            
                            GlobalValues.HideWait();
                            GoToNextStep();
                        }
                        else
                        {
                            ErroreSettaggioDevice(Resource.String.error_deviceonoffline);
                        }
                        break;
                    default:
                        ErroreSettaggioDevice(Resource.String.error_configdevice);
                        break;
                }
            }
        }
        /// <summary>
        /// First clears the list and shows a wait message. Each Item adds one device. End stops the
        /// 20 s timeout and closes the wait. Every status redraws the list.
        /// </summary>
        private void myMessageReceived_iot_GetDeviceListPartialAnswer(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_GetDeviceListPartialAnswer e)
        {
            System.Console.WriteLine("RISPOSTA DEVICE LISTA - " + e.status.ToString());
            switch (e.status)
            {
                case DeviceListStatus.First:
                    Activity.RunOnUiThread(() => ParDeviceList.Clear());
                    GlobalValues.ShowWait(Resources.GetString(Resource.String.waiting_device_list));
                    this.ReloadData();
                    break;

                case DeviceListStatus.Item:

                        string ruolo = "Unk";
                        switch (e.meshType)
                        {
                            case MeshDevice.AP:
                            ruolo = "AP";
                            // The firmware version arrives as a hex string. Only the AP's version
                            // is kept, for the credential check.
                            ParFwAP = Int32.Parse(e.fwVer, System.Globalization.NumberStyles.HexNumber);
                                break;
                            case MeshDevice.RN:
                            ruolo = "RN";
                            break;
                            case MeshDevice.N:
                            ruolo = "N";
                            break;
                        }

                        IoTDevice d = new IoTDevice(ruolo,"LUCE",e.name, e.address, e.macAddr, e.devType, e.uabc, e.uid, e.alive ? "1" : "0", e.fwVer);


                        // Without a full search, only the AP and root node found earlier are kept,
                        // matched on their trimmed MAC. With a search, every reported device is
                        // listed.
                        if (ParCercaDispositivi==true)
                        {
                            Activity.RunOnUiThread(() => ParDeviceList.Add(d));
                        } else
                        {
                            if (e.macAddr.TrimEnd() == ParAPID || e.macAddr.TrimEnd() == ParRNID)
                            {
                                Activity.RunOnUiThread(() => ParDeviceList.Add(d));
                            }
                        }

                        this.ReloadData();
                        break;

                case DeviceListStatus.End:
                    timerListaDispositivi.Stop();
                    GlobalValues.HideWait();
                    this.ReloadData();
                    break;
            }
        }



        /// <summary>
        /// Called when the link goes mute during configuration. The configuration timer stops
        /// first, so the same message is not sent twice.
        /// </summary>
        private void myMessageReceived_iot_SocketMuto(object sender, EventArgs_SocketMuto e)
        {
            eldadex.EnableCheckMuto(false);
            if (timerConfigurazione != null && timerConfigurazione.Enabled) timerConfigurazione.Stop();
            if (CurRetryConfig < MaxRetryConfig && RetryLastCommand!=null)
            {
                // A new tuple with the same items goes back to the front, so the next timer tick
                // sends the same message again. After the fifth resend, CurRetryConfig is 5 and
                // the next mute falls through to the else branch.
                ParArrayConfirmCommand.Insert(0,new Tuple<bool, string, int, byte[], string>(RetryLastCommand.Item1, RetryLastCommand.Item2,RetryLastCommand.Item3,RetryLastCommand.Item4,RetryLastCommand.Item5 ));
                CurRetryConfig++;
                GlobalValues.WaitingMessage(Resources.GetString(Resource.String.label_retryconfig) + CurRetryConfig.ToString()+" - "+ParArrayConfirmCommand[0].Item2, ParArrayConfirmCommand[0].Item3);
                eldadex.EnableCheckMuto(true);
                timerConfigurazione.Start();
            } else
            {
                // An empty queue means the last message was already sent, so the wizard still
                // finishes, with errLastDevice set so the final text names lastDeviceName.
                // Messages left in the queue mean configuration stopped partway, and the wizard
                // restarts.
                if (ParArrayConfirmCommand.Count == 0)
                {
                    errLastDevice = true;
                    GlobalValues.HideWait();
                    GoToNextStep();
                } else
                {
                    ErroreSettaggioDevice(Resource.String.error_problemdetected);
                }
            }
        }



        /// <summary>
        /// Builds one record from the Par fields and writes the whole book back.
        /// </summary>
        private void SaveImpianto()
        {
            List<deviceInfoIOT> impianti = AddressBookManager.GetIOTBook();
            deviceInfoIOT newImpianto = new deviceInfoIOT();
            newImpianto.Ssid = ParSSID;
            newImpianto.Pwd = ParPWD;
            newImpianto.MeshID = ParNuovoImpianto ? ParMeshID : ParMeshIDEsistente;
            // When ParRNMac is empty, the mesh id is used as RNMac, so the record always has a
            // value to match on.
            newImpianto.RNMac = ParRNMac.Length == 0 ? newImpianto.MeshID : ParRNMac;
            newImpianto.IpAddress = ParHasRouter ? ParIPAddress : eldadex.EldaDexAPIPAddress.TrimEnd();
            newImpianto.HasRouter = ParHasRouter;
            newImpianto.mustSendToCloud = ParNuovoImpianto && newImpianto.HasRouter;

            newImpianto.NomeImpianto = ParNomeImpianto;


            // Removes at most one record with the same mesh id and one with the same RNMac, then
            // appends the new one, so saving the same installation twice leaves a single entry.
            if (impianti.Any(x => x.MeshID == newImpianto.MeshID))
            {
                impianti.Remove(impianti.First(x => x.MeshID == newImpianto.MeshID));
            }
            if (impianti.Any(x => x.RNMac == newImpianto.RNMac))
            {
                impianti.Remove(impianti.First(x => x.RNMac == newImpianto.RNMac));
            }
            impianti.Add(newImpianto);
            AddressBookManager.SaveIOTBook(impianti);

        }

        /// <summary>
        /// Tag is an index into the book as read now. The adapter's list is rebuilt from the same
        /// book, so the positions match.
        /// </summary>
        public void OnClickItem(int Tag)
        {
            List<deviceInfoIOT> impianti = AddressBookManager.GetIOTBook();
            deviceInfoIOT impianto = impianti[Tag];
            SelectImpianto(impianto);
        }

        public void OnLongClickItem(int Tag)
        {
            DeleteImpianto(Tag);
        }

        /// <summary>
        /// Copies the saved installation into the Par fields and advances. A null entry does
        /// nothing.
        /// </summary>
        private void  SelectImpianto(deviceInfoIOT impianto)
        {
            if (impianto != null)
            {
                ParSSID = impianto.Ssid;
                ParPWD = impianto.Pwd;
                ParMeshID = impianto.MeshID;
                ParMeshIDEsistente = impianto.MeshID;
                ParHasRouter = impianto.HasRouter;
                ParRNMac = impianto.RNMac;
                ParIPAddress = impianto.IpAddress;
                ParNomeImpianto = impianto.NomeImpianto;
                GoToNextStep();
            }
        }
        private void DeleteImpianto(int Tag)
        {
            // Asks for confirmation before deleting; the removal happens in the dialog's Yes
            // handler.
            DisplayRimuoviImpianto(Tag, "Attenzione", "Vuoi eliminare l'impianto?", "SI", "NO");
        }

        /// <summary>
        /// A tick changed in the adapter, so the selection count label is redrawn.
        /// </summary>
        public void onSelectedDevice(string MacAddress)
        {
            Activity.RunOnUiThread(() => {
                CountDevice();
            });
        }

        public void onIdentifyDevice(string MacAddress)
        {
            // Sends an identify request for that MAC; a null MAC is ignored.
            if(MacAddress != null)
            {
                System.Console.WriteLine("IDENTIFY DEVICE");
                eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_IdentifyDevice(MacAddress));
            }
        }

        public void Connect(string ip_address)
        {
            // Connects locally to the address with a fresh, empty cookie container.
            ConnectionSupport.doConnectLocale(ip_address,new CookieContainer(),Activity);
        }

        public void setIPAddressByType(string ipaddress)
        {
            // Stores the address under the direct local connection key. Commit writes it before
            // returning.
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Activity);
            ISharedPreferencesEditor edit = prefs.Edit();
            edit.PutString("directConnectionLocaleIp", ipaddress);
            edit.Commit();
        }

        /// <summary>
        /// Yes removes the entry at Tag, saves the book and reloads the list, and shows step 0 when
        /// the book is empty. No completes the returned task with the No label.
        /// </summary>
        private Task<string> DisplayRimuoviImpianto(int Tag, string dialogTitle, string dialogMessage, string dialogPositiveBtnLabel, string dialogNegativeBtnLabel)
        {
            var tcs = new TaskCompletionSource<string>();
            AndroidX.AppCompat.App.AlertDialog.Builder builder;
            builder = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.DominaDialogPlusStyle);

            builder.SetTitle(dialogTitle);
            builder.SetMessage(dialogMessage);
            builder.SetPositiveButton(dialogPositiveBtnLabel, (senderAlert, args) =>
            {
                List<deviceInfoIOT> impianti = AddressBookManager.GetIOTBook();
                impianti.RemoveAt(Tag);
                AddressBookManager.SaveIOTBook(impianti);
                this.ReloadDataImpiantiEsistenti();
                if(impianti.Count == 0)
                {
                    AlgoritmoNext(0);
                }
            });
            builder.SetNegativeButton(dialogNegativeBtnLabel, (senderAlert, args) =>
            {
                tcs.SetResult(dialogNegativeBtnLabel);
            });
            var dialog = builder.Create();      
            dialog.Show();
            return tcs.Task;
        }

        /// <summary>
        /// The message names the installation found and its address. Yes connects to it and leaves
        /// the wizard, and the task gets the address; No gives it an empty string.
        /// </summary>
        private Task<string> DisplayDialogConfirmImpianto(UDPReponse impianto)
        {
            var tcs = new TaskCompletionSource<string>();
            AndroidX.AppCompat.App.AlertDialog.Builder builder;
            builder = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.DominaDialogPlusStyle);

            builder.SetTitle(Resources.GetString(Resource.String.titolo_conferma));


            string msg = Resources.GetString(Resource.String.msg_confirm_import_device1) + " " + impianto.nome + " ";
            msg = msg + Resources.GetString(Resource.String.msg_confirm_import_device2) + " " + impianto.ip_address + "\n\n";
            msg += Resources.GetString(Resource.String.msg_confirm_import_device3);

            builder.SetMessage(msg);
            builder.SetPositiveButton(Resources.GetString(Resource.String.Yes), (senderAlert, args) =>
            {
                Activity.RunOnUiThread(() => { 
                    Connect(impianto.ip_address);
                    GlobalValues.mainVC.ClearBackStack();
                });
                tcs.SetResult(impianto.ip_address);
            });
            builder.SetNegativeButton(Resources.GetString(Resource.String.No), (senderAlert, args) =>
            {
                tcs.SetResult("");
            });
            var dialog = builder.Create();
            dialog.Show();
            return tcs.Task;
        }


        /// <summary>
        /// Shows the scanned networks in a list dialog. Picking one is handled by
        /// Listview_ItemClick, which also closes the dialog kept in dialogWifiSelectedSSID.
        /// </summary>
        private Task<bool> DisplayWifiSSID()
        {
            var tcs = new TaskCompletionSource<bool>();
            View view = base.LayoutInflater.Inflate(Resource.Layout.list_dialog, null);
            Android.Widget.ListView listview = (Android.Widget.ListView)view.FindViewById(Resource.Id.list2_2X);
            listview.ItemClick += Listview_ItemClick;
            string[] values = Wifi.WiFiNetworks.ToArray();
            ArrayAdapter<string> adapter = new ArrayAdapter<string>(GlobalValues.mainVC, Resource.Layout.simple_list_item2, values);

            using (var builder = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.DominaDialogPlusStyle))
            {
                builder.SetTitle(Resources.GetString(Resource.String.title_action_selectSSID));
                builder.SetMessage(Resources.GetString(Resource.String.msg_action_selectSSID));
                builder.SetView(view);

                builder.SetNegativeButton(Activity.Resources.GetString(Resource.String.Dismiss), (s, a) => { });

                dialogWifiSelectedSSID = builder.Create();
            }

            view.FindViewById<ListView>(Resource.Id.list2_2X).Adapter = adapter;


            dialogWifiSelectedSSID.Show();
            return tcs.Task;
        }

        /// <summary>
        /// The position indexes Wifi.WiFiNetworks, the same list the adapter was built from, and
        /// the name is copied into the SSID field.
        /// </summary>
        private void Listview_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            txtSSID.Text = Wifi.WiFiNetworks[e.Position];
            e.View.Selected = true;


            if (dialogWifiSelectedSSID != null) dialogWifiSelectedSSID.Dismiss();
        }

        public override void OnResume()
        {
            // Each time the wizard is shown, it asks the main activity to show its back control
            // and the new-installation controls.
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

        public void LoadHelp()
        {
            // Loads the current help page as a local file URL, with a "?" appended.
            webView.LoadUrl("file://" + EmbeddedView.getCurrentHelp() + "?");
        }
        /// <summary>
        /// Fades over 500 ms. View animations change only how the view is drawn, so the end
        /// handlers set its visibility, and a fade-out ends with Gone.
        /// </summary>
        public void ToggleHelp(bool show)
        {
            if (show)
            {
                viewHelp.Visibility = ViewStates.Visible;
                Android.Views.Animations.AlphaAnimation animation = new Android.Views.Animations.AlphaAnimation(0, 1);
                animation.Duration = 500;
                viewHelp.StartAnimation(animation);
                animation.AnimationEnd += new EventHandler<Android.Views.Animations.Animation.AnimationEndEventArgs>(AppearAnimation_AnimationEnd);
            }
            else
            {
                Android.Views.Animations.AlphaAnimation animation = new Android.Views.Animations.AlphaAnimation(1, 0);
                animation.Duration = 500;
                viewHelp.StartAnimation(animation);
                animation.AnimationEnd += new EventHandler<Android.Views.Animations.Animation.AnimationEndEventArgs>(DisappearAnimation_AnimationEnd);
            }
        }

        private void AppearAnimation_AnimationEnd(object sender, Android.Views.Animations.Animation.AnimationEndEventArgs e)
        {
            viewHelp.Visibility = ViewStates.Visible;
        }

        private void DisappearAnimation_AnimationEnd(object sender, Android.Views.Animations.Animation.AnimationEndEventArgs e)
        {
            viewHelp.Visibility = ViewStates.Gone;
        }

        /// <summary>
        /// Replaces the "string_highlight" token with the theme's highlight colour string, for use
        /// in HTML text.
        /// </summary>
        private string applyBlueStringColor(string blueString)
        {
            TypedValue helpcolor = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.string_highlight);
            return blueString.Replace("string_highlight", helpcolor.String.ToString());
        }
    }
}
