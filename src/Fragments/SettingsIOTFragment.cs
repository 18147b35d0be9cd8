/*
 * Settings screen for one IOT device described by the deviceInfo passed to the constructor.
 * OnCreateView wires five buttons, greys out or hides some of them depending on the device's
 * state, and finds the device's deviceIOT record: first in the local IOT book by MAC address,
 * otherwise from the cloud when logged in and the device has an Impianto. Renaming and the
 * ownership PIN flow share one path: the fragment disconnects eldadex, starts OpenIOTCheck on a
 * background thread, and gets called back in onIdentifyIPAddress as the iOnIOTIpAddressListener.
 * The bSetNomeImpianto flag, set just before the call, decides which message is sent and which
 * timer handler ends the flow. Results are written back to the IOT book through
 * AddressBookManager, and renames also go to the server.
 */
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using LantaTec.ServiceClasses;
using lantatec_ios.ServiceClasses;
using Microsoft.Maui.Networking;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Timers;


namespace LantaTec.Fragments
{

    public class SettingsIOTFragment : Fragment, iOnIOTIpAddressListener
    {
        /// <summary>
        /// Source of the MAC address, local IP, Impianto and friendlyDesc used by every action.
        /// Renames and IP edits also write back into it.
        /// </summary>
        deviceInfo deviceInfo;
        /// <summary>
        /// Stays null when neither the IOT book nor the cloud lookup finds a record. Create-code,
        /// wizard, router and network actions all check it before going on.
        /// </summary>
        deviceInfoIOT deviceIOT;
        /// <summary>
        /// A fresh timer is created on each successful connection in onIdentifyIPAddress. It acts
        /// as the completion delay for renames and as the timeout for the ownership request.
        /// </summary>
        Timer timerConfiguraIOT;
        bool enableRequestCode;

        /// <summary>
        /// One connection object shared by the rename and ownership flows. Each flow calls
        /// Disconnect on it before opening a new check.
        /// </summary>
        EldaDex eldadex = new EldaDex();
        /// <summary>
        /// Copied from deviceInfo.MACAddress in OnCreateView. The rename flow refuses to start when
        /// it is null or empty.
        /// </summary>
        string RNMacAddress;
        /// <summary>
        /// Taken from deviceIOT when a record exists. doImpostaRete splits it to build the PIN
        /// line.
        /// </summary>
        string MeshIDIOT;
        string NomeImpiantoIOT = "";
        string PinIOT = "";
        /// <summary>
        /// True for a rename and false for the ownership PIN flow. onIdentifyIPAddress reads it
        /// after the background connection succeeds, so it must be set before OpenIOTCheck starts.
        /// </summary>
        bool bSetNomeImpianto = false;



        /// <summary>
        /// Kept as fields because the ownership response handler changes them after the view has
        /// been built.
        /// </summary>
        Android.Widget.Button btnProprietario;
        Android.Widget.Button btnAdd;

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        /// <summary>
        /// The fragment works only on the deviceInfo given here. The view reads its fields
        /// directly, so it must not be null.
        /// </summary>
        public SettingsIOTFragment(deviceInfo _deviceInfo)
        {
            this.deviceInfo = _deviceInfo;
        }

        /// <summary>
        /// Builds the view and decides each button's state from deviceInfo and the resolved
        /// deviceIOT record.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {

            var view = inflater.Inflate(Resource.Layout.settings_iot, container, false);

            Button btnCreateCode = view.FindViewById<Button>(Resource.Id.btnCreateCodeyDomains);

            btnCreateCode.Click += (sender, e) =>
            {
                doCreateCode();
            };

            // A device saved from a search that has no Impianto cannot create a code. The same
            // condition is what shows the ownership button below.
            if ((this.deviceInfo.isLocaleSalvatodaRicerca()) && (this.deviceInfo.Impianto == null))
            {
                btnCreateCode.SetBackgroundResource(Resource.Drawable.button_grey);
                btnCreateCode.Enabled = false;

            }

            btnAdd = view.FindViewById<Button>(Resource.Id.btnWizard);

            btnAdd.Click += (sender, e) =>
            {
                doWizard();
            };

            // The wizard stays disabled until the device is complete or belongs to an Impianto. A
            // successful ownership response enables it later.
            if ((!(this.deviceInfo.isLocaleCompleto()))&&(this.deviceInfo.Impianto == null))
            {
                btnAdd.SetBackgroundResource(Resource.Drawable.button_grey);
                btnAdd.Enabled = false;

            }

            Button btnFriendlyName = view.FindViewById<Button>(Resource.Id.button_friendlyname);
            btnFriendlyName.Click += (sender, e) =>
            {
                doCambiaNomeImpianto();
            };


            Button btnReteImpianto = view.FindViewById<Button>(Resource.Id.button_nomeimpianto);
            btnReteImpianto.Click += (sender, e) =>
            {
                doImpostaRete();
            };

            btnProprietario = view.FindViewById<Button>(Resource.Id.button_proprietario);
            // Hidden by default and shown only for search-saved devices without an Impianto.
            btnProprietario.Visibility = ViewStates.Gone;
            btnProprietario.Click += (sender, e) =>
            {
                doDiventaProprietario();
            };

            if ((this.deviceInfo.isLocaleSalvatodaRicerca()) && (this.deviceInfo.Impianto == null))
            {
                btnProprietario.Visibility = ViewStates.Visible;

            }

            Button btnRouterImpianto = view.FindViewById<Button>(Resource.Id.button_router);
            btnRouterImpianto.Click += (sender, e) =>
            {
                doCambiaRouter();
            };

            RNMacAddress = this.deviceInfo.MACAddress;
            List<deviceInfoIOT> IOTArray = AddressBookManager.GetIOTBook();
            // When several book entries share the MAC address, First picks the earliest one.
            if (IOTArray.Exists(x => x.RNMac == this.deviceInfo.MACAddress))
            {
                deviceIOT = IOTArray.Where(x => x.RNMac == this.deviceInfo.MACAddress).First();
            }

            // The cloud lookup runs only as a fallback, and only for a logged-in user whose device
            // already has an Impianto.
            if ((deviceIOT == null) && (GlobalValues.loggedIn) && (this.deviceInfo.Impianto != null))
            {
                deviceIOT = EldaDex.GetIOTCloudData(this.deviceInfo.MACAddress);
            }

            if (deviceIOT != null)
            {
                RNMacAddress = this.deviceInfo.MACAddress;
                MeshIDIOT = deviceIOT.MeshID;
                // The label depends on whether the record already has a router configured.
                btnRouterImpianto.SetText(deviceIOT.HasRouter ? Resource.String.iot_button_edit_router : Resource.String.iot_button_autenticazione_router);
            }
            else
            {
                // Without an IOT record, router configuration is not possible, so the button is
                // greyed and disabled.
                btnRouterImpianto.SetBackgroundResource(Resource.Drawable.button_grey);
                btnRouterImpianto.Enabled = false;
            }




            return view;
        }


        /// <summary>
        /// Opens the password screen for a new plant, but only after a chain of checks. The first
        /// failing check picks the toast. For example, a logged-in user whose record has HasRouter
        /// false gets error_required_settings, and the later Impianto check is never reached.
        /// </summary>
        public void doCreateCode()
        {
            //Controllo su: loggedIn, deviceAppartieneUtente
            bool canCreateCode = true;
            int messageId = Resource.String.noLoginActivated;
            if (!(GlobalValues.loggedIn))
            {
                canCreateCode = false;
                messageId = Resource.String.noLoginActivated;

            }
            else if (deviceIOT == null)
            {
                canCreateCode = false;
                messageId = Resource.String.noDevicesAssociateUser;
            }
            else if (!(deviceIOT.HasRouter))
            {
                canCreateCode = false;
                messageId = Resource.String.error_required_settings;

            }
            else if (this.deviceInfo.Impianto != null)
            {
                canCreateCode = false;
                messageId = Resource.String.noDevicesAssociateUser;

            }
            else
            {
                canCreateCode = true;
            }
            if (!(canCreateCode))
            {
                ConnectionSupport.MakeToast(messageId);
                return;
            }

            var transaction = FragmentManager.BeginTransaction();
            // The password screen receives the device's local IP and RNMacAddress along with fixed
            // type arguments.
            NuovoImpiantoPasswordFragment nextFrag = new NuovoImpiantoPasswordFragment("3", "IOT Wireless", "impianto_tipo_3", this.deviceInfo.LocalIpAddress, RNMacAddress);

            transaction.Replace(Resource.Id.fragment_container, nextFrag);
            transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
            // Adding to the back stack lets Back return to this settings screen.
            transaction.AddToBackStack(null);
            transaction.Commit();
        }

        /// <summary>
        /// Opens the IOT wizard for this device, or shows a generic error when no record was
        /// resolved.
        /// </summary>
        public void doWizard()
        {

            if (deviceIOT != null)
            {
                var transaction = FragmentManager.BeginTransaction();
                // Reads the IOT book again so the wizard gets the latest saved record, such as one
                // updated by the ownership flow. It falls back to the record found at view
                // creation, which may have come from the cloud.
                WizardIOT nextFrag = new WizardIOT(AddressBookManager.GetIOTBook().FirstOrDefault(x => x.RNMac == this.deviceInfo.MACAddress) ?? deviceIOT, "");

                transaction.Replace(Resource.Id.fragment_container, nextFrag);
                transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
                transaction.AddToBackStack(null);
                transaction.Commit();
            }
            else
            {
                ConnectionSupport.MakeToast(Resource.String.error_generic);
            }
        }

        /// <summary>
        /// Asks for a new name and passes valid input to ConfiguraImpianto. A missing MAC address
        /// or no active WiFi profile stops it early.
        /// </summary>
        public void doCambiaNomeImpianto()
        {

            if ((RNMacAddress == null) || (RNMacAddress == ""))
            {
                ConnectionSupport.MakeToast(Resource.String.error_generic);
                return;
            }

            var connectionProfiles = Connectivity.ConnectionProfiles;
            // The rename connects to the device's local IP address, so a WiFi connection profile
            // is required.
            var wifi = connectionProfiles.Contains(ConnectionProfile.WiFi);
            if (!wifi)
            {
                ErroreWiFi();
                return;
            }


            EditText nameInput = new EditText(Activity);
            nameInput.SetText(this.deviceInfo.friendlyDesc, TextView.BufferType.Editable);
            TypedValue propertyColorAccent = LantaTec.ServiceClasses.APPTheme.GetProperty(Activity, Resource.Attribute.colorAccent);
            nameInput.SetTextColor(Android.Graphics.Color.ParseColor(propertyColorAccent.String.ToString()));

            var builder = new AlertDialog.Builder(Activity, Resource.Style.LantaTec_AlertDialog_Theme);
            builder.SetTitle(Resource.String.renamePlant);
            builder.SetView(nameInput);

            builder.SetPositiveButton(Activity.Resources.GetString(Resource.String.modifica), (senderAlert, args) =>
            {
                string NomeImpianto = nameInput.Text.Trim();
                // Allowed characters are letters, digits, space, underscore and hyphen. The
                // trimmed text is limited to 1–14 characters.
                bool valid = NomeImpianto.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '_' || c == '-');

                // Example: "Casa-2" (6 characters) passes. "Casa.2" fails on the dot, and a
                // 15-character name fails on length. Both failures show the same toast.
                if ((NomeImpianto.Length <= 0) || (!(valid)) || (NomeImpianto.Length > 14))
                {
                    ConnectionSupport.MakeToast(Resource.String.iot_error_plant_name);
                }
                else
                {
                    ConfiguraImpianto(NomeImpianto);
                }
            });

            builder.SetNegativeButton(Activity.Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
            {
            });

            builder.Show();

            nameInput.RequestFocus();

        }
        /// <summary>
        /// Posts the toast through RunOnUiThread so it can be called from any thread.
        /// </summary>
        private void ErroreWiFi()
        {
            Activity.RunOnUiThread(() => {

                ConnectionSupport.MakeToast(Resource.String.iot_error_wifi);
            });
        }

        /// <summary>
        /// Starts the rename. The flag and the name are stored before the thread starts because
        /// onIdentifyIPAddress reads them in its callback. The wait indicator shown here is hidden
        /// later by EldaDexDisconnect or ShowAlert.
        /// </summary>
        public void ConfiguraImpianto(string NomeImpianto)
        {
            bSetNomeImpianto = true;
            NomeImpiantoIOT = NomeImpianto;
            eldadex.Disconnect();
            GlobalValues.ShowWait("Loading");
            if (RNMacAddress != null)
            {
                // OpenIOTCheck runs on its own thread so the connection attempt does not block the
                // UI thread. It reports back through onIdentifyIPAddress.
                var thread = new System.Threading.Thread(() =>
                {
                    eldadex.OpenIOTCheck(this.deviceInfo.LocalIpAddress, RNMacAddress, this.deviceInfo.Impianto, this);
                });

                thread.Start();

            }

        }


        /// <summary>
        /// Listener callback from OpenIOTCheck. Only a non-empty, non-cloud address leads to a
        /// direct connection. A null, empty or cloud result shows the no-network alert and
        /// disconnects.
        /// </summary>
        public void onIdentifyIPAddress(string ipAddress, bool isCloud)
        {
            if ((ipAddress != null) && (!(isCloud)) && (ipAddress != ""))
            {
                // The wait passed to ConnectEvent is 4000. A failed connect ends the flow with an
                // alert.
                if (!(eldadex.ConnectEvent(ipAddress, 4000)))
                {
                    Console.WriteLine("ERRORE");
                    ShowAlert(Resource.String.dlg_title_attention, Resource.String.iotNoNetwork);
                    EldaDexDisconnect();
                }
                else
                {
                    Console.WriteLine("CONNECTED");

                    if (bSetNomeImpianto)
                    {
                        eldadex.EnableCheckMuto(false);
                        // Sends the stored name. No reply handler is attached for this message;
                        // success is assumed when the timer fires.
                        eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_SetPlantName(NomeImpiantoIOT));

                        timerConfiguraIOT = new System.Timers.Timer();
                        // System.Timers intervals are in milliseconds, so the rename completes 3
                        // seconds after the message is sent.
                        timerConfiguraIOT.Interval = 3000;
                        timerConfiguraIOT.Elapsed += new System.Timers.ElapsedEventHandler(timerConfigurazione_Enlapsed);
                        timerConfiguraIOT.Start();
                    }
                    else
                    {
                        // Removing before adding keeps exactly one handler attached, even when the
                        // ownership flow runs several times on the same eldadex connection.
                        eldadex.dominaPlus.MessageReceived_iot_GetNetworkConfigurationParameters -= myMessageReceived_iot_GetNetworkConfiguration;
                        eldadex.dominaPlus.MessageReceived_iot_GetNetworkConfigurationParameters += myMessageReceived_iot_GetNetworkConfiguration;
                        // Sends the PIN entered by the user. The reply arrives through the handler
                        // attached just above.
                        eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_GetSecureNetworkConfigurationParameters(PinIOT));

                        timerConfiguraIOT = new System.Timers.Timer();
                        // A 5-second timeout. If no reply has closed the timer by then,
                        // timerConfigurazione_Enlapsed_Owner reports no network.
                        timerConfiguraIOT.Interval = 5000;
                        timerConfiguraIOT.Elapsed += new System.Timers.ElapsedEventHandler(timerConfigurazione_Enlapsed_Owner);
                        timerConfiguraIOT.Start();

                    }

                }
            }
            else
            {
                ShowAlert(Resource.String.dlg_title_attention, Resource.String.iotNoNetwork);
                EldaDexDisconnect();
            }
        }

        /// <summary>
        /// Runs on a timer thread once the rename delay has passed. Stopping the timer first means
        /// it fires only once.
        /// </summary>
        protected void timerConfigurazione_Enlapsed(object sender, ElapsedEventArgs e)
        {
            timerConfiguraIOT.Stop();

            SaveNomeImpianto(NomeImpiantoIOT);
            // friendlyDesc is updated before the cloud call because SaveNomeImpiantoCloud sends
            // friendlyDesc as the new name.
            this.deviceInfo.friendlyDesc = NomeImpiantoIOT;

            if ((GlobalValues.loggedIn) && (this.deviceInfo.Impianto != null))
            {
                // If the cloud save fails, the local book and friendlyDesc keep the new name, but
                // the user sees the error alert.
                if(!(SaveNomeImpiantoCloud())) 
                {

                    EldaDexDisconnect();
                    ShowAlert(Resource.String.dlg_title_error, Resource.String.iot_configurazione_errore);
                    return;
                }


            }
            EldaDexDisconnect();
            ShowAlert(Resource.String.renamePlant, Resource.String.iot_configurazione_ok);
        }

        /// <summary>
        /// Timeout path of the ownership flow. It is reached only when the reply handler did not
        /// close the timer first.
        /// </summary>
        protected void timerConfigurazione_Enlapsed_Owner(object sender, ElapsedEventArgs e)
        {
            timerConfiguraIOT.Stop();
            EldaDexDisconnect();
            ShowAlert(Resource.String.dlg_title_attention, Resource.String.iotNoNetwork);
        }
        /// <summary>
        /// Returns true only when the server returns non-empty JSON whose result field equals "ok"
        /// in any letter case. An empty reply, another result, or any exception, such as malformed
        /// JSON or a missing result key, gives false.
        /// </summary>
        private bool SaveNomeImpiantoCloud()
        {

            Dictionary<string, string> param = new Dictionary<string, string>();

            param.Add("email", GlobalValues.username);
            param.Add("plantCode", this.deviceInfo.Impianto);
            param.Add("newPlantName", this.deviceInfo.friendlyDesc);



            try
            {
                string data = GlobalValues.sendGetMessageToServer(param, null, GlobalValues.remoteChangePlantNameSave, 0);

                if (data != "")
                {
                    var dataResults = JsonConvert.DeserializeObject<Dictionary<string, string>>(data);
                    if (dataResults["result"].ToLower() == "ok")
                    {
                        return true;
                    }

                }
            }
            catch (Exception)
            {

            }

            return false;
        }


        /// <summary>
        /// Sets the name on every book entry whose RNMac matches and then saves the whole book.
        /// When nothing matches, the book is saved unchanged.
        /// </summary>
        private void SaveNomeImpianto(string NomeImpianto)
        {
            List<deviceInfoIOT> IOTArray = AddressBookManager.GetIOTBook();
            foreach (deviceInfoIOT iot in IOTArray)
            {
                if (iot.RNMac == RNMacAddress)
                {
                    iot.NomeImpianto = NomeImpianto;
                }
            }
            AddressBookManager.SaveIOTBook(IOTArray);
        }

        /// <summary>
        /// Hides the wait indicator before closing the connection. Every flow ending goes through
        /// here or through ShowAlert.
        /// </summary>
        private void EldaDexDisconnect()
        {
            GlobalValues.HideWait();
            eldadex.Disconnect();
        }

        /// <summary>
        /// Hides the wait indicator on the caller's thread and builds the dialog on the UI thread,
        /// so timer and listener threads can call it.
        /// </summary>
        private void ShowAlert(int title_resource, int message_resource)
        {
            GlobalValues.HideWait();
            Activity.RunOnUiThread(() =>
            {
                var builder = new AlertDialog.Builder(Activity, Resource.Style.LantaTec_AlertDialog_Theme);
                builder.SetTitle(Activity.Resources.GetString(title_resource));
                builder.SetMessage(Activity.Resources.GetString(message_resource));
                builder.SetPositiveButton("OK", (senderAlert, args) =>
                {
                });
                builder.Show();

            });
        }




        /// <summary>
        /// Shows one of three things: an error for a device linked to a plant but with no IOT
        /// record, a read-only info dialog, or an editor for the stored IP address.
        /// </summary>
        private void doImpostaRete()
        {

            bool showIpEditor = true;
            int messageId = Resource.String.noNetworkAssociate;


            // In this case the dialog shows only the no-IOT-record message, without any device
            // details.
            if ((this.deviceInfo.Impianto != null) && (deviceIOT == null))
            {
                messageId = Resource.String.noIOTDeviceAssociateUser;

                var alertDiag = new AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.LantaTec_AlertDialog_Theme).Create();
                alertDiag.SetTitle(GetString(Resource.String.menu_impianti));
                alertDiag.SetMessage(GetString(messageId));
                alertDiag.SetButton(((int)DialogButtonType.Positive), "OK", delegate { });
                alertDiag.Show();
                return;

            }

            // A device linked to a plant, or one with no IOT record or no router yet, gets a
            // read-only info dialog instead of the IP editor.
            if (this.deviceInfo.Impianto != null) { showIpEditor = false; }
            else
            if ((deviceIOT == null) || (!(deviceIOT.HasRouter)))
            {
                showIpEditor = false;
            }

            string pinLine = "";

            // Example: MeshID "a1:b2:c3:d4:e5:f6" splits into 6 parts, and parts 0, 2 and 4 give
            // "PIN: a1c3e5". The line is added only for devices without an Impianto, in a complete
            // state, and whose MeshID has exactly 6 parts.
            if ((this.deviceInfo.Impianto == null) && (this.deviceInfo.isLocaleCompleto()) && (MeshIDIOT != null))
            {
                var splitArray = MeshIDIOT.Split(":");
                if(splitArray.Length == 6)
                {
                    pinLine = "\nPIN: " + splitArray[0] + splitArray[2] +splitArray[4];
                }
                
            }
            // Missing SSID or MeshID values are shown as "-".
            string fullDesc = "SSID: " + (deviceIOT?.Ssid != null  ? deviceIOT.Ssid : "-") + "\nMeshID: " + (deviceIOT?.MeshID != null ? deviceIOT.MeshID : "-");
            if (!(showIpEditor))
            {
                var alert = new AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.LantaTec_AlertDialog_Theme);
                AlertDialog alertDiag = alert.Create();
                alertDiag.SetTitle(GetString(Resource.String.iot_info));
                // In the info dialog, the trailing message is always noNetworkAssociate, because
                // messageId is changed only on the earlier error path.
                alertDiag.SetMessage(fullDesc + "\nMACAddress: " + this.deviceInfo.MACAddress + "\nIPAddress: " + this.deviceInfo.LocalIpAddress + pinLine + "\n\n" + GetString(messageId));
                alertDiag.SetButton(((int)DialogButtonType.Positive), "OK", delegate { });
                alertDiag.Show();
                return;
            }



            EditText ipInput = new EditText(Activity);
            // The editor starts with the current local IP address.
            ipInput.SetText(this.deviceInfo.LocalIpAddress, TextView.BufferType.Editable);
            TypedValue propertyColorAccent = LantaTec.ServiceClasses.APPTheme.GetProperty(Activity, Resource.Attribute.colorAccent);
            ipInput.SetTextColor(Android.Graphics.Color.ParseColor(propertyColorAccent.String.ToString()));

            var builder = new AlertDialog.Builder(Activity, Resource.Style.LantaTec_AlertDialog_Theme);
            builder.SetTitle(Activity.Resources.GetString(Resource.String.iot_ssid_old));
            builder.SetView(ipInput);
            builder.SetMessage(fullDesc + "\nMACAddress: " + this.deviceInfo.MACAddress +pinLine+"\n" + Activity.Resources.GetString(Resource.String.iot_new_ip) + ":");

            builder.SetPositiveButton(Activity.Resources.GetString(Resource.String.modifica), (senderAlert, args) =>
            {

                string ipAddress = ipInput.Text.Trim();

                // IPAddress.TryParse accepts IPv6 as well as IPv4 text. Only text it cannot parse
                // at all is rejected with the toast.
                bool valid = IPAddress.TryParse(ipAddress, out _);

                if ((valid))
                {
                    ConfermaImpostazioniRete(ipAddress);
                }
                else
                {
                    ConnectionSupport.MakeToast(Resource.String.iot_error_ip);

                }
            });

            builder.SetNegativeButton(Activity.Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
            {
            });

            builder.Show();

            ipInput.RequestFocus();


        }

        /// <summary>
        /// Asks the user to confirm the new address before anything is saved.
        /// </summary>
        public void ConfermaImpostazioniRete(string ipAddress)
        {
            this.Activity.RunOnUiThread(
                () => {

                    var builderDiag = new AlertDialog.Builder(Activity, Resource.Style.LantaTec_AlertDialog_Theme);
                    builderDiag.SetTitle(Activity.Resources.GetString(Resource.String.dlg_title_attention));
                    builderDiag.SetMessage(Activity.Resources.GetString(Resource.String.iot_new_ip_confirm, ipAddress));
                    builderDiag.SetPositiveButton("OK", (senderAlert, args) =>
                    {
                        ModificaImpostazioniRete(ipAddress);
                    });
                    builderDiag.SetNegativeButton(Activity.Resources.GetString(Resource.String.generic_no), (senderAlert, args) =>
                    {
                    });
                    builderDiag.Show();
                });
        }


        /// <summary>
        /// Changes only the stored address: it updates matching book entries and
        /// deviceInfo.LocalIpAddress, and sends nothing to the device. deviceInfo changes only when
        /// a matching entry exists.
        /// </summary>
        public void ModificaImpostazioniRete(string ipAddress)
        {
            List<deviceInfoIOT> IOTArray = AddressBookManager.GetIOTBook();

            foreach (deviceInfoIOT iot in IOTArray.ToList())
            {
                if (this.deviceInfo.MACAddress == iot.RNMac)
                {
                    iot.IpAddress = ipAddress;
                    this.deviceInfo.LocalIpAddress = ipAddress;
                }
            }

            // The whole book is saved even when no entry matched.
            AddressBookManager.SaveIOTBook(IOTArray);

            this.Activity.RunOnUiThread(
                () =>
                {

                    var builderDiag = new AlertDialog.Builder(Activity, Resource.Style.LantaTec_AlertDialog_Theme);
                    builderDiag.SetTitle(Activity.Resources.GetString(Resource.String.dlg_title_attention));
                    builderDiag.SetMessage(Activity.Resources.GetString(Resource.String.iot_new_ip_message, ipAddress));
                    builderDiag.SetPositiveButton("OK", (senderAlert, args) =>
                    {

                    });

                    builderDiag.Show();
                });
        }

        /// <summary>
        /// Opens the router wizard with the resolved record, or shows a generic error when there is
        /// none.
        /// </summary>
        public void doCambiaRouter()
        {
            if (deviceIOT != null)
            {
                var transaction = FragmentManager.BeginTransaction();
                WizardRouterIOT nextFrag = new WizardRouterIOT(deviceIOT);

                transaction.Replace(Resource.Id.fragment_container, nextFrag);
                transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
                transaction.AddToBackStack(null);
                transaction.Commit();
            }
            else
            {
                ConnectionSupport.MakeToast(Resource.String.error_generic);
            }
        }

        /// <summary>
        /// Collects an ownership PIN and passes it to ConfiguraPIN. It needs an active WiFi
        /// profile, like the rename flow.
        /// </summary>
        public void doDiventaProprietario()
        {
            var connectionProfiles = Connectivity.ConnectionProfiles;
            var wifi = connectionProfiles.Contains(ConnectionProfile.WiFi);
            if (!wifi)
            {
                ErroreWiFi();
                return;
            }

            Activity.RunOnUiThread(
            () =>
            {


                EditText pinInput = new EditText(Activity);
                pinInput.SetText("", TextView.BufferType.Editable);
                TypedValue propertyColorAccent = LantaTec.ServiceClasses.APPTheme.GetProperty(Activity, Resource.Attribute.colorAccent);
                pinInput.SetTextColor(Android.Graphics.Color.ParseColor(propertyColorAccent.String.ToString()));

                var builder = new AlertDialog.Builder(Activity, Resource.Style.LantaTec_AlertDialog_Theme);
                builder.SetTitle(Resource.String.iot_new_owner_title);
                builder.SetView(pinInput);
                builder.SetMessage(Resources.GetString(Resource.String.iot_new_owner));

                builder.SetPositiveButton(Activity.Resources.GetString(Resource.String.modifica), (senderAlert, args) =>
                {
                    string pin = pinInput.Text.Trim();

                    // Any non-empty PIN is accepted here. Whether it is correct is decided by the
                    // device's reply in the response handler.
                    bool valid = (pin.Length>0);


                    if (!(valid))
                    {
                        ConnectionSupport.MakeToast(Resource.String.iot_new_owner_error);
                    }
                    else
                    {

                        ConfiguraPIN(pin);

                    }
                });

                builder.SetNegativeButton(Activity.Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
                {
                });

                builder.Show();

                pinInput.RequestFocus();
            });

        }

        /// <summary>
        /// Mirrors ConfiguraImpianto but clears the flag, so onIdentifyIPAddress sends the secure
        /// network-configuration request with PinIOT.
        /// </summary>
        public void ConfiguraPIN(string pin)
        {

            bSetNomeImpianto = false;
            PinIOT = pin;
            eldadex.Disconnect();
            GlobalValues.ShowWait("Loading");
            if (RNMacAddress != null)
            {
                var thread = new System.Threading.Thread(() =>
                {
                    eldadex.OpenIOTCheck(this.deviceInfo.LocalIpAddress, RNMacAddress, this.deviceInfo.Impianto, this);
                });
                thread.Start();
            }
        }

        /// <summary>
        /// Stores the network parameters from the device's reply into every book entry whose RNMac
        /// matches this device's MAC address, then saves the book.
        /// </summary>
        private void SalvaMeshID(String meshID, String SSID, String password)
        {
            List<deviceInfoIOT> IOTArray = AddressBookManager.GetIOTBook();

            foreach (deviceInfoIOT iot in IOTArray.ToList())
            {
                if (this.deviceInfo.MACAddress == iot.RNMac)
                {
                    iot.MeshID = meshID;
                    iot.Ssid = SSID;
                    iot.Pwd = password;
                }
            }
            AddressBookManager.SaveIOTBook(IOTArray);
        }
        /// <summary>
        /// Handles the device's reply to the PIN request. Closing the timer first keeps the timeout
        /// alert from also appearing.
        /// </summary>
        void myMessageReceived_iot_GetNetworkConfiguration(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_GetNetworkConfigurationParameters e)
        {
            timerConfiguraIOT.Close();
            EldaDexDisconnect();
            if (e.result)
            {

                // The handler may run off the UI thread, so button changes are posted to it.
                // Success hides the ownership button and enables the wizard.
                this.Activity.RunOnUiThread(
                () =>
                {
                    btnProprietario.Visibility = ViewStates.Gone;
                    btnAdd.SetBackgroundResource(Resource.Drawable.button_main_orange);
                    btnAdd.Enabled = true;
                });

                // Saving to the book lets doWizard, which re-reads the book, pick up the new
                // MeshID.
                SalvaMeshID(e.meshId, e.ssid, e.password);

                ShowAlert(Resource.String.iot_configurazione_ok, Resource.String.iot_new_owner_ok);
            }
            else
            {
                ShowAlert(Resource.String.menu_impianti, Resource.String.iot_new_owner_error_1);
            }


        }

        /// <summary>
        /// Each time the fragment returns to the foreground, it shows the back control and the
        /// new-plant control on the main view.
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }
    }
}
