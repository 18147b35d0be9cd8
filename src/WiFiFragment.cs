/*
 * Handles direct connection to a plant by address, and finding IoT plants on the local network.
 * Each of the three buttons opens an address dialog prefilled from shared preferences for its
 * type, and Connect saves the typed address before acting on it. For type 3, an EldaDex connection
 * sends a presence request, and the probe is ended through Disconnetti by whichever comes first:
 * the reply handler or the two-second timer. SearchIOT gathers multicast replies on a background
 * thread into impianti, which the list dialog shows and OnClickItem indexes. A plant whose MAC is
 * not yet known triggers a prompt to save it in the IoT address book before it is opened.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Net.Sockets;
using System.Net;
using System.Threading;

using Android.OS;
using Android.Preferences;
using AndroidX.AppCompat.Widget;
using Android.Text;
using Android.Content;
using Android.Widget;
using AndroidX.AppCompat.App;
using Android.Views;
using AVEbusSharp;
using AndroidX.Fragment.App;

using Android.Util;

using System.Threading.Tasks;

using lantatec_ios.ServiceClasses;


using AndroidX.RecyclerView.Widget;
using Android.Graphics;
using System.Linq;
using LantaTec.ServiceClasses;


namespace LantaTec
{
    /// <summary>
    /// Direct-connect screen. Types 1 and 2 go through ConnectionSupport.doConnect. Type 3 probes a
    /// local IoT system over EldaDex. SearchIOT discovers systems by UDP multicast, and the list
    /// adapter reports taps back through iOnClickItemListener.
    /// </summary>
    public class WiFiFragment : AndroidX.Fragment.App.Fragment, iOnClickItemListener
    {
        RelativeLayout button_domotica;
        RelativeLayout button_antifurto;
        RelativeLayout button_locale;
        TextView txt_domotica;
        TextView txt_antifurto;
        TextView txt_locale;
        ImageView img_domotica;
        ImageView img_antifurto;
        ImageView img_locale;
        /// <summary>
        /// Set by the probe thread when the first presence request went to the soft access point.
        /// The timer reads it to send one router request before giving up.
        /// </summary>
        bool check_ip_address_AP;

        /// <summary>
        /// Thread of the latest SearchIOT, which the cancel handler interrupts.
        /// </summary>
        System.Threading.Thread? threadSearch;
        /// <summary>
        /// Cleared by the cancel button, so a search that returns afterwards shows neither the list
        /// nor the not-found toast.
        /// </summary>
        bool threadRunning = true;
        /// <summary>
        /// The cancel button's handler of the last search, removed before the next one is added.
        /// </summary>
        EventHandler? cancelSearch;

        #region network devices

        /// <summary>
        /// A single EldaDex instance reused by every type 3 attempt. Disconnetti detaches the
        /// presence handler and disconnects it.
        /// </summary>
        EldaDex eldadex = new EldaDex();
        /// <summary>
        /// Started by Connect and stopped by Disconnetti. System.Timers.Timer raises Elapsed on a
        /// thread-pool thread, not on the UI thread.
        /// </summary>
        public System.Timers.Timer timerEldaDex;
        #endregion

        View Loading;
        /// <summary>
        /// Kept so that OnClickItem can close the list once a plant is picked.
        /// </summary>
        AndroidX.AppCompat.App.AlertDialog dialogListIOTImpianti;
        /// <summary>
        /// Null until the first search returns, and replaced by each search.
        /// </summary>
        List<UDPReponse>? impianti;

        //---------------------------------------------------------------------------------------
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        //-----------------------------------------------
        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(false);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }

        //---------------------------------------------------------------------------------------
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.iot_settings, container, false);


            button_domotica = view.FindViewById<RelativeLayout>(Resource.Id.button_reset_webview);
            button_antifurto = view.FindViewById<RelativeLayout>(Resource.Id.button_reset_applicazione);
            button_locale = view.FindViewById<RelativeLayout>(Resource.Id.button_locale);
            txt_domotica = button_domotica.FindViewById<TextView>(Resource.Id.txt);
            txt_domotica.Text = base.Resources.GetString(Resource.String.domotica_desc);
            txt_antifurto = button_antifurto.FindViewById<TextView>(Resource.Id.txt);
            txt_antifurto.Text = base.Resources.GetString(Resource.String.antifurto_desc);
            txt_locale = button_locale.FindViewById<TextView>(Resource.Id.txt);
            txt_locale.Text = base.Resources.GetString(Resource.String.locale_desc);

            img_domotica = button_domotica.FindViewById<ImageView>(Resource.Id.img);
            // Resolves the themed drawable name to its resource id by reflection. GetField returns
            // null for a name with no matching drawable, so every themed name must exist in
            // Resource.Drawable.
            var id = (int)typeof(Resource.Drawable).GetField(APPTheme.ImageThemed("impianto_tipo_0")).GetValue(null);
            img_domotica.SetImageResource(id);
            img_antifurto = button_antifurto.FindViewById<ImageView>(Resource.Id.img);
            id = (int)typeof(Resource.Drawable).GetField(APPTheme.ImageThemed("impianto_tipo_2")).GetValue(null);
            img_antifurto.SetImageResource(id);
            img_locale = button_locale.FindViewById<ImageView>(Resource.Id.img);
            id = (int)typeof(Resource.Drawable).GetField(APPTheme.ImageThemed("impianto_tipo_3")).GetValue(null);
            img_locale.SetImageResource(id);
            Loading = view.FindViewById<View>(Resource.Id.pleaseWaitView);

            button_domotica.Click += (a, b) =>
                {
                    OpenDialogIpAddress(1);
                };
            button_antifurto.Click += (a, b) =>
                {
                    OpenDialogIpAddress(2);
                };
            button_locale.Click += (a, b) =>
                {
                    // Only the presence of a Wi-Fi profile is checked, not which network it
                    // belongs to.
                    var profiles = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
                    if (!profiles.Contains(Microsoft.Maui.Networking.ConnectionProfile.WiFi))
                    {
                        ErroreWifiNonTrovate();
                        return;
                    }
                    OpenDialogIpAddress(3);
                };

            // Created here but not started. Its interval matches the two-second timeout that
            // Connect gives to ConnectEvent.
            timerEldaDex = new System.Timers.Timer();
            timerEldaDex.Interval = 2000; //in mS
            timerEldaDex.Elapsed += new System.Timers.ElapsedEventHandler(timer_VerifyPresenceOf);

            return view;
        }
        //---------------------------------------------------------------------------------------
        private void ErroreWifiNonTrovate()
        {
            // Posts to the UI thread, so it can also be called from background threads.
            GlobalValues.mainVC.RunOnUiThread(() =>
            {
                ConnectionSupport.MakeToast(Resource.String.rete_dati_mobile_non_abilitata);
            });
        }
        //---------------------------------------------------------------------------------------

        //---------------------------------------------------------------------------------------
        public void OpenDialogIpAddress(int type)
        {
            EditText input = new EditText(base.Activity);
            TypedValue paletteEntry = APPTheme.GetProperty(base.Activity, Resource.Attribute.EditTextColor);

            input.SetTextColor(Android.Graphics.Color.ParseColor(paletteEntry.String.ToString()));
            // Prefills the last saved address for this type, or the GlobalValues default when none
            // is saved.
            input.SetText(getIPAddressByType(type), TextView.BufferType.Editable);
            AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity, Resource.Style.DialogStyle);
            // Any type other than 2 or 3 uses the label of the first button as its title.
            String title = txt_domotica.Text;
            if (type == 2)
            {
                title = txt_antifurto.Text;
            }
            else if (type == 3)
            {
                title = txt_locale.Text;
            }
            builder.SetTitle(title);
            builder.SetView(input);
            builder.SetMessage(Resources.GetString(Resource.String.dialo_ip_address));
            builder.SetPositiveButton(Resources.GetString(Resource.String.connect_to_system), (senderAlert, args) =>
            {
                // The text goes to Connect exactly as typed. The empty negative handler only
                // closes the dialog.
                Connect(type, input.Text);
            });
            builder.SetNegativeButton(Resources.GetString(Resource.String.cancel), (senderAlert, args) =>
            {
            });
            builder.Show();


            input.RequestFocus();

        }
        //---------------------------------------------------------------------------------------
        public void Connect(int type, string ip_address)
        {
            // Saved before connecting, so the dialog offers this address next time even if the
            // attempt fails.
            setIPAddressByType(type, ip_address);
            if (type == 1)
            {
                // Types 1 and 2 differ only in the type passed to doConnect.
                ConnectionSupport.doConnect(Loading, ip_address, base.Activity, type, false);
            }
            else if (type == 2)
            {
                ConnectionSupport.doConnect(Loading, ip_address, Activity, type, false);
            }
            else if (type == 3)
            {
                // Subscribed before the thread starts, so a reply cannot arrive before the handler
                // is attached.
                eldadex.dominaPlus.MessageReceived_iot_VerifyPresenceOf += myMessageReceived_iot_VerifyPresenceOf;

                Activity.RunOnUiThread(() =>
                {
                    GlobalValues.ShowWait(Resources.GetString(Resource.String.attendere));
                });

                // ConnectEvent blocks, so the probe runs off the UI thread.
                new Thread(() =>
                {
                    // The timer runs during the connect attempt, so it still fires if ConnectEvent
                    // returns false. A tick with check_ip_address_AP false disconnects and opens
                    // the saved local address.
                    timerEldaDex.Start();
                    if (eldadex.ConnectEvent(ip_address, 2000) == false) return;
                    // Restarting gives the presence request a full two seconds from the moment the
                    // connection is up.
                    timerEldaDex.Stop();
                    timerEldaDex.Start();

                    // Compared with the GlobalValues default, not with the saved preference.
                    // Example: typing that default address probes the soft access point first, and
                    // if there is no reply the timer asks for the router two seconds later. Any
                    // other address probes the router directly.
                    if (ip_address.Equals(GlobalValues.directConnectionLocaleIp))
                    {
                        check_ip_address_AP = true;
                        eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(AVEDominaPlus.MeshDevice.ESPRESSIF_SOFTAP));
                    }
                    else
                    {
                        check_ip_address_AP = false;
                        eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(AVEDominaPlus.MeshDevice.DOMINA_PLUS_ROUTER));
                    }

                }).Start();

            }
        }
        //---------------------------------------------------------------------------------------

        //---------------------------------------------------------------------------------------
        public string getIPAddressByType(int type)
        {
            // Each type has its own preference key, with the GlobalValues default as fallback. An
            // unknown type yields an empty string.
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Activity);
            if (type == 1)
            {
                return prefs.GetString("directConnectionDomoticaIp", GlobalValues.directConnectionDomoticaIp);
            }
            else if (type == 2)
            {
                return prefs.GetString("directConnectionAntifurtoIp", GlobalValues.directConnectionAntifurtoIp);
            }
            else if (type == 3)
            {
                return prefs.GetString("directConnectionLocaleIp", GlobalValues.directConnectionLocaleIp);
            }
            return "";
        }
        //---------------------------------------------------------------------------------------

        //---------------------------------------------------------------------------------------
        public void setIPAddressByType(int type, string ipaddress)
        {
            // Commit writes synchronously. An unknown type commits with nothing changed.
            ISharedPreferences prefs = PreferenceManager.GetDefaultSharedPreferences(Activity);
            ISharedPreferencesEditor editor = prefs.Edit();
            if (type == 1)
            {
                editor.PutString("directConnectionDomoticaIp", ipaddress);
            }
            else if (type == 2)
            {
                editor.PutString("directConnectionAntifurtoIp", ipaddress);
            }
            else if (type == 3)
            {
                editor.PutString("directConnectionLocaleIp", ipaddress);
            }
            editor.Commit();
        }
        //---------------------------------------------------------------------------------------


        //---------------------------------------------------------------------------------------
        public void SearchIOT()
        {
            // Without a Wi-Fi profile no search starts and only a toast is shown.
            var profiles = Microsoft.Maui.Networking.Connectivity.ConnectionProfiles;
            if (!profiles.Contains(Microsoft.Maui.Networking.ConnectionProfile.WiFi))
            {
                ErroreWifiNonTrovate();
                return;
            }
            Activity.RunOnUiThread(() =>
            {
                GlobalValues.ShowWait(Resources.GetString(Resource.String.attendere));
                // The cancel button may be missing, and then the search can end only through its
                // own receive timeout.
                Button cancelButton=GlobalValues.mainVC.GetCancelButton();
                if (cancelButton != null)
                {
                    cancelButton.Visibility = ViewStates.Visible;
                    // Removing the previous handler first keeps repeated searches from stacking
                    // handlers on the shared button.
                    cancelButton.Click -= cancelSearch;
                    cancelButton.Click += cancelSearch = (a, b) =>
                    {
                        // The flag is cleared before the interrupt, so the search thread drops its
                        // results even if the interrupt does not reach it.
                        threadRunning = false;
                        threadSearch.Interrupt();
                        Activity.RunOnUiThread(() =>
                        {
                            GlobalValues.HideWait();
                        });

                    };
                }
            });

            // Reset on the calling thread before the new thread starts, so a cancel from an
            // earlier search does not stop this one.
            threadRunning = true;
            threadSearch = new System.Threading.Thread(new ThreadStart(() =>
            {

                try
                {
                    // Uses the multicast address from preferences, or the GlobalValues default,
                    // with port 6000 and the payload "ALL".
                    impianti = sendUDPMulticastMessageAndWaitResponse(PreferenceManager.GetDefaultSharedPreferences(Activity).GetString("directConnectionMulticastIp", GlobalValues.directConnectionMulticastIp), 6000, "ALL");
                    // A cancelled search returns here without touching the UI, since the cancel
                    // handler has already hidden the wait view.
                    if (threadRunning == false) return;
                    // Both branches hide the wait view before showing the list or the not-found
                    // toast.
                    if (impianti.Count > 0)
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            GlobalValues.HideWait();
                            DisplayIOTImpianti();
                        });
                    }
                    else
                    {
                        Activity.RunOnUiThread(() =>
                        {
                            GlobalValues.HideWait();
                            ErroreImpiantiNonTrovati();
                        });
                    }
                }
                catch (ThreadInterruptedException e)
                {
                    // An interrupt ends the thread with the wait view hidden and nothing else
                    // shown.
                    Activity.RunOnUiThread(() =>
                    {
                        GlobalValues.HideWait();
                    });
                }
            }));
            threadSearch.Start();


        }
        //---------------------------------------------------------------------------------------

        //---------------------------------------------------------------------------------------
        private static List<UDPReponse> sendUDPMulticastMessageAndWaitResponse(string multicastaddress, int remotePort, string textToSend)
        {
            // Sends one datagram, then collects every reply until a receive fails, and returns
            // what it has gathered.
            AVEDominaPlus aveDominaPlus = new AVEDominaPlus();
            const int UDP_RECEIVE_TIMEOUT_MS = 5000; // this should be more than plenty
            UdpClient udpClient = new UdpClient();

            // Each receive waits at most 5 s, and the wait starts again with every reply. Example:
            // replies at 1 s and 2 s end the loop about 7 s after sending, with two entries.
            udpClient.Client.ReceiveTimeout = UDP_RECEIVE_TIMEOUT_MS;


            // These two parameters work, all dependent on server-side software
            IPEndPoint ep = new IPEndPoint(IPAddress.Parse(multicastaddress), remotePort);

            List<UDPReponse> listaImpianti = new List<UDPReponse>();

            // Sending data to server 
            System.Text.UTF8Encoding ByteConverter = new System.Text.UTF8Encoding();
            byte[] sendBytes = ByteConverter.GetBytes(textToSend);

            try
            {
                udpClient.Send(sendBytes, sendBytes.Length, ep);
                Console.WriteLine("SENT " + textToSend + "USING OUTGOING UDP PORT " + ((IPEndPoint)udpClient.Client.LocalEndPoint).Port.ToString());

                //  Blocks until a message returns on the socket.
                bool udpRXTimeoutStatus = false;
                bool replyReceived = false;
                do
                {
                    try
                    {
                        // Receive fills this endpoint with the sender's address, which becomes the
                        // plant's ip_address.
                        IPEndPoint RemoteIpEndPoint = new IPEndPoint(IPAddress.Any, 0);
                        Byte[] receiveBytes = udpClient.Receive(ref RemoteIpEndPoint);
                        string returnData = ByteConverter.GetString(receiveBytes);
                        Console.WriteLine("\nReceived: " + returnData + " from " + RemoteIpEndPoint.Address.ToString());
                        // Used only to choose the log message when the timeout arrives.
                        replyReceived = true;

                        // isRouter ends up true only when the reply is classed as ROUTER. Replies
                        // are not deduplicated, so a plant that answers twice is listed twice.
                        bool isrouter = false;
                        if (aveDominaPlus.UDPListener_getMeshDeviceFromUdpReply(returnData) == AVEDominaPlus.IotPlant.ROUTER)
                        {
                            isrouter = true;
                        }
                        else if (aveDominaPlus.UDPListener_getMeshDeviceFromUdpReply(returnData) == AVEDominaPlus.IotPlant.ROUTER)
                        {
                            isrouter =false;
                        }
                        UDPReponse response = new UDPReponse();
                        response.ip_address = RemoteIpEndPoint.Address.ToString();
                        // AVEDominaPlus parses the MAC and the plant name out of the reply text.
                        response.mac = aveDominaPlus.UDPListener_getMacAddressFromUdpReply(returnData);
                        response.nome = aveDominaPlus.UDPListener_getPlantNameFromUdpReply(returnData);
                        response.isRouter = isrouter;
                        listaImpianti.Add(response);
                    }
                    catch (SocketException e)
                    {
                        // Any socket error ends the loop; a timeout means no further answers.
                        udpRXTimeoutStatus = true;
                        // Other socket errors also end the loop, but without a log line.
                        if (e.SocketErrorCode == SocketError.TimedOut)
                        {
                            if (replyReceived == false)
                            {
                                Console.WriteLine("UDP RX Timeout Exceed with no answer.");
                            }
                            else
                            {
                                Console.WriteLine("UDP RX. Stopping waiting further answers.");
                            }
                        }
                    }
                } while (udpRXTimeoutStatus == false);
            }
            catch (Exception e)
            {
            };
            // Also reached after an exception outside the receive loop, so any partial list is
            // still returned.
            udpClient.Close();

            return listaImpianti;
        }
        //---------------------------------------------------------------------------------------
        private void ErroreImpiantiNonTrovati()
        {
            Activity.RunOnUiThread(() =>
            {
                ConnectionSupport.MakeToast(Resource.String.nessun_impianto_trovato);
            });
        }

        //---------------------------------------------------------------------------------------
        private Task<bool> DisplayIOTImpianti()
        {
            TaskCompletionSource<bool> promise = new TaskCompletionSource<bool>();
            View dialogLayout = LayoutInflater.Inflate(Resource.Layout.iot_list_impianti, null);
            LinearLayoutManager layoutManager = new LinearLayoutManager(Activity);
            // The adapter shares the impianti list and reports taps to this fragment through
            // iOnClickItemListener.
            ImpiantoIOTAdapter impiantoAdapter = new ImpiantoIOTAdapter(impianti, this, null);

            using (AndroidX.AppCompat.App.AlertDialog.Builder builder = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.DialogStyle))
            {
                builder.SetTitle(Resources.GetString(Resource.String.cerca_impianto_sottotitolo));
                builder.SetMessage(Resources.GetString(Resource.String.cerca_impianto_sottotitolo2));
                builder.SetView(dialogLayout);
                builder.SetNegativeButton(Resources.GetString(Resource.String.title_cancel), (s, a) =>
                {
                });
                // Stored in the field so that OnClickItem can dismiss it. The negative button only
                // closes it.
                dialogListIOTImpianti = builder.Create();
            }
            dialogLayout.FindViewById<RecyclerView>(Resource.Id.RecyclerViewImpianti).SetAdapter(impiantoAdapter);
            dialogLayout.FindViewById<RecyclerView>(Resource.Id.RecyclerViewImpianti).SetLayoutManager(layoutManager);
            dialogListIOTImpianti.Show();
            impiantoAdapter.NotifyDataSetChanged();
            return promise.Task;
        }
        //---------------------------------------------------------------------------------------
        public void OnClickItem(int tag)
        {
            // tag is the adapter position in impianti, the same list handed to ImpiantoIOTAdapter.
            // The list must not be replaced while the dialog is open.
            UDPReponse impianto = impianti[tag];
            // The list is closed before either the save prompt or the connection.
            if (dialogListIOTImpianti != null) dialogListIOTImpianti.Dismiss();
            // An unknown MAC leads to the save prompt first. A known plant is opened at once, at
            // the address it answered from.
            if (CheckSeSalvareImpianto(impianto))
            {
                RichiestaSalvaLocale(impianto);
                return;
            }
            ApriImpianto(impianto.ip_address);
        }

        //---------------------------------------------------------------------------------------
        public void OnLongClickItem(int tag)
        {
        }
        //---------------------------------------------------------------------------------------
        void ApriImpianto(String ip_address = null)
        {
            // Runs on the UI thread, so it can be called from the timer and from the probe
            // callbacks.
            Activity.RunOnUiThread(() =>
            {
                // With no address given, the saved type 3 address (or its default) is used.
                if (ip_address == null)
                    ip_address = getIPAddressByType(3);
                // Each connection starts with a new, empty cookie container.
                ConnectionSupport.doConnectLocale(ip_address, new System.Net.CookieContainer(), Activity);
            });
        }
        //---------------------------------------------------------------------------------------
        bool CheckSeSalvareImpianto(UDPReponse impianto)
        {
            // Returns true when no device in GlobalValues.ramDevices has this MAC, which includes
            // an empty list. The loop does not stop at the first match, but the result is the
            // same.
            bool res = true;
            foreach (deviceInfo device in GlobalValues.ramDevices)
            {
                if (device.MACAddress == impianto.mac)
                {
                    res = false;
                }
            }
            return res;
        }
        //---------------------------------------------------------------------------------------
        void RichiestaSalvaLocale(UDPReponse impianto)
        {
            Activity.RunOnUiThread(() =>
            {
                var dialog = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.DialogStyle)
                .SetTitle(Resources.GetString(Resource.String.new_system_found))
                .SetMessage(Resources.GetString(Resource.String.save_new_system))
                .SetPositiveButton(Resources.GetString(Resource.String.ok), (senderAlert, args) =>
                {
                    // OK saves the plant to the IoT address book and then opens it. No opens it
                    // without saving.
                    SaveLocale(impianto);
                    ApriImpianto(impianto.ip_address);
                })
                .SetNegativeButton(Resources.GetString(Resource.String.no), (senderAlert, args) =>
                {
                    ApriImpianto(impianto.ip_address);
                })
                .Create();
                dialog.Show();
            });
        }
        //---------------------------------------------------------------------------------------
        void SaveLocale(UDPReponse impianto)
        {
            var AddressBook = AddressBookManager.GetIOTBook();
            // Only the MAC, address, router flag and name come from the reply. Ssid, Pwd and
            // MeshID are left null, and mustSendToCloud is set.
            deviceInfoIOT device = new deviceInfoIOT();
            device.Ssid = null;
            device.Pwd = null;
            device.MeshID = null;
            device.RNMac = impianto.mac;
            device.IpAddress = impianto.ip_address;
            device.HasRouter = impianto.isRouter;
            device.mustSendToCloud = true;
            device.NomeImpianto = impianto.nome;
            // Nothing checks for duplicates here. The callers look up the MAC in ramDevices or in
            // the IoT book before prompting.
            AddressBook.Add(device);
            AddressBookManager.SaveIOTBook(AddressBook);
        }

        //---------------------------------------------------------------------------------------
        protected void timer_VerifyPresenceOf(object sender, System.Timers.ElapsedEventArgs e)
        {
            // A tick after an unanswered soft access point request stops the timer, clears the
            // flag and restarts the two-second wait, then asks for the router. Example: with no
            // reply by 2 s the router request goes out, and with no reply by 4 s the next tick
            // reaches the else branch.
            if (check_ip_address_AP)
            {
                timerEldaDex.Stop();
                check_ip_address_AP = false;
                timerEldaDex.Start();
                eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_VerifyPresenceOf(AVEDominaPlus.MeshDevice.DOMINA_PLUS_ROUTER));
            }
            else
            {
                // With no answer at all, the probe disconnects and opens the saved local address.
                Disconnetti();
                ApriImpianto();
            }
        }


        //---------------------------------------------------------------------------------------
        private void myMessageReceived_iot_VerifyPresenceOf(object sender, AVEDominaPlus.EventArgs_MessageReceived_iot_VerifyPresenceOf e)
        {
            // Disconnetti stops the timer and detaches this handler before anything else. The
            // timer fallback is then not restarted, and later replies do not reach this handler.
            Disconnetti();
            switch (e.dest)
            {
                case AVEDominaPlus.MeshDevice.DOMINA_PLUS_ROUTER:
                case AVEDominaPlus.MeshDevice.ESPRESSIF_SOFTAP:
                    UDPReponse impianto = new UDPReponse();
                    impianto.mac = e.macAddr;
                    // An empty address in the reply falls back to the GlobalValues default local
                    // address.
                    impianto.ip_address = e.ipAddr.Length>0 ? e.ipAddr: GlobalValues.directConnectionLocaleIp;
                    impianto.isRouter = (e.dest == AVEDominaPlus.MeshDevice.DOMINA_PLUS_ROUTER);
                    impianto.nome = "EldaDex Plant";
                    var AddressBook = AddressBookManager.GetIOTBook();
                    // This path searches the IoT address book by MAC, whereas the search path
                    // checks GlobalValues.ramDevices.
                    deviceInfoIOT found = AddressBook.Find(x => x.RNMac == e.macAddr);
                    if (found == null)
                    {
                        RichiestaSalvaLocale(impianto);
                    }
                    else
                    {
                        ApriImpianto(impianto.ip_address);
                    }
                    break;


                // Any other device that answers leads to opening the saved local address, with no
                // save prompt.
                default:
                    ApriImpianto();
                    break;

            }
        }

        //---------------------------------------------------------------------------------------
        void Disconnetti()
        {
            // Stopped first so that no further tick runs the fallback while disconnecting.
            timerEldaDex.Stop();
            eldadex.dominaPlus.MessageReceived_iot_VerifyPresenceOf -= myMessageReceived_iot_VerifyPresenceOf;
            eldadex.Disconnect();
            GlobalValues.HideWait();
        }




    }
}
