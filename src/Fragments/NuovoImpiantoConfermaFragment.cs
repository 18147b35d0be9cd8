/*
 * Shows a newly created plant (account, code, type label and image). For type "3" with a known MAC
 * address, it lets the user push cloud parameters to the device through its own EldaDex client.
 * The configure button checks Wi-Fi, and ConfiguraImpianto starts OpenIOTCheck on a worker thread
 * with this fragment as listener. onIdentifyIPAddress connects and sends the set-cloud-parameters
 * message. The device's reply reaches myMessageReceived_iot_GetCloudParameters, which compares
 * every echoed value, while a silent-socket event aborts. Each ending path hides the wait
 * indicator and disconnects, and UI work is posted with RunOnUiThread because these callbacks can
 * run off the UI thread.
 */
using System;
using AndroidX.AppCompat.App;
using AndroidX.Fragment.App;
using System.Threading;
using System.Linq;
using Microsoft.Maui.Networking;

namespace LantaTec.Fragments;

public class NuovoImpiantoConfermaFragment : Fragment, iOnIOTIpAddressListener
{
    private string nome_impianto;
    private string codice_impianto;
    private string immagine_impianto;
    private string tipo_impianto;
    private string password_impianto;
    private Android.Widget.TextView txtAccount;
    private Android.Widget.TextView txtCodice;
    private Android.Widget.TextView txtTipo;
    private Android.Widget.ImageView imgImpianto;
    /// <summary>
    /// A null MAC address keeps the configure button hidden, and ConfiguraImpianto does nothing
    /// past the disconnect and wait indicator.
    /// </summary>
    public string RNMacAddress;
    public string IPAddress;
    private Android.Widget.Button btnIOTConfigura, btnSave;
    private lantatec_ios.ServiceClasses.EldaDex eldadex = new lantatec_ios.ServiceClasses.EldaDex();


    /// <summary>
    /// The third argument is the plant type and the fourth is the plant code;
    /// NuovoImpiantoPasswordFragment passes its type id third and the server code fourth.
    /// </summary>
    public NuovoImpiantoConfermaFragment(string immagine, string nome, string tipo, string codice, string password, string _IPAddress = null, string _RNMacAddress = null)
    {
        immagine_impianto = immagine;
        nome_impianto = nome;
        codice_impianto = codice;
        tipo_impianto = tipo;
        password_impianto = password;
        IPAddress = _IPAddress;
        RNMacAddress = _RNMacAddress;
    }
    public override void OnCreate(Android.OS.Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);
    }

    public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
    {
        var view = inflater.Inflate(Resource.Layout.NuovoImpiantoConfermaFragment, container, false);


        // Both handlers attach to this fragment's own client instance, so device replies come back
        // to this screen.
        eldadex.dominaPlus.MessageReceived_iot_GetCloudParameters += myMessageReceived_iot_GetCloudParameters;
        eldadex.Handler_SocketMuto += myMessageReceived_iot_SocketMuto;

        txtAccount = view.FindViewById<Android.Widget.TextView>(Resource.Id.nuovoaccount_conferma_accoun_textview);
        // Appends to the label text from the layout, on a new line.
        txtAccount.Text += "\n" + GlobalValues.username;

        txtCodice = view.FindViewById<Android.Widget.TextView>(Resource.Id.nuovoaccount_conferma_codice_textview);
        txtCodice.Text += "\n" + codice_impianto;

        txtTipo = view.FindViewById<Android.Widget.TextView>(Resource.Id.nuovoaccount_conferma_tipoimpianto_textview);
        txtTipo.Text = "";
        // Maps "0" to "2" onto fixed strings and fills in code and name for "3"; any other value
        // leaves the label empty.
        if (tipo_impianto == "0")//Gestore
        {
            txtTipo.SetText(Resource.String.NUOVOIMPIANTO_TIPO_0);
        }
        else if (tipo_impianto == "1")//Telecontrollo
        {
            txtTipo.SetText(Resource.String.NUOVOIMPIANTO_TIPO_1);
        }
        else if (tipo_impianto == "2")//Telecontrollo Drive
        {
            txtTipo.SetText(Resource.String.NUOVOIMPIANTO_TIPO_2);
        }
        else if (tipo_impianto == "3")//Configurazione Iot
        {
            // The %1$s and %2$s placeholders are replaced by plain text substitution with the code
            // and the name.
            txtTipo.Text = Resources.GetString(Resource.String.NUOVOIMPIANTO_TIPO_3).Replace("%1$s", codice_impianto).Replace("%2$s", nome_impianto);
        }



        imgImpianto = view.FindViewById<Android.Widget.ImageView>(Resource.Id.nuovoaccount_conferma_impianto_imageview);
        // Looks up the drawable id by reflection from the field name that ImageThemed returns. If
        // no field has that name, GetField returns null and GetValue throws.
        int resourceId = (int)typeof(_Microsoft.Android.Resource.Designer.ResourceConstant.Drawable).GetField(LantaTec.ServiceClasses.APPTheme.ImageThemed(immagine_impianto)).GetValue(null);
        imgImpianto.SetImageResource(resourceId);


        btnSave = view.FindViewById<Android.Widget.Button>(Resource.Id.conferma_createplant_button);
        btnSave.Click += (sender, e) =>
        {
            // Saving only clears the back stack; nothing is stored by this handler.
            GlobalValues.mainVC.ClearBackStack();
        };

        btnIOTConfigura = view.FindViewById<Android.Widget.Button>(Resource.Id.conferma_configura_impianto_iot_button);
        // Hidden by default; the check below shows it only for type "3" with a MAC address.
        btnIOTConfigura.Visibility = Android.Views.ViewStates.Gone;
        btnIOTConfigura.Click += (sender, e) =>
        {
            // Passes only when a WiFi profile is present, so mobile data alone shows the Wi-Fi
            // error toast.
            var profiles = Connectivity.ConnectionProfiles;
            if (!profiles.Contains(ConnectionProfile.WiFi))
            {
                ErroreWiFi();
                return;
            }
            ConfiguraImpianto();
        };




        //Visibility btnIOTConfigura, btnSave
        if (tipo_impianto == "3"  && RNMacAddress!= null) //Configurazione Iot
        {
            btnSave.Visibility = Android.Views.ViewStates.Gone;
            btnIOTConfigura.Visibility = Android.Views.ViewStates.Visible;
        }



        // Hides the back control, so the user leaves through the save button.
        GlobalValues.mainVC.ShowBack(false);
        return view;
    }

    private void ErroreWiFi()
    {
        Activity.RunOnUiThread(() =>
        {
            ConnectionSupport.MakeToast(Resource.String.ELDADEX_ERRORE_WIFI);
        });
    }

    public void ConfiguraImpianto()
    {
        // Drops any earlier connection before a new attempt. The wait indicator stays up until an
        // alert path hides it.
        eldadex.Disconnect();
        GlobalValues.ShowWait("Loading");
        if (RNMacAddress != null)
        {
            // OpenIOTCheck runs off the UI thread and reports through onIdentifyIPAddress, which
            // this class implements for iOnIOTIpAddressListener.
            Thread work = new Thread(() =>
            {
                eldadex.OpenIOTCheck(IPAddress, RNMacAddress, codice_impianto, this);
            });
            work.Start();
        }
    }

    public void onIdentifyIPAddress(string ipAddress, bool isCloud)
    {
        // Only a non-empty local address continues; a cloud result or a null address falls through
        // to the error below.
        if (ipAddress != null && isCloud == false && ipAddress != string.Empty)
        {
            if (eldadex.ConnectEvent(ipAddress, 4000) == false)
            {
                Console.WriteLine("ERRORE");
            }
            else
            {
                Console.WriteLine("CONNECTED");
                // Silent-socket checking is turned on before sending, so a device that stays quiet
                // raises Handler_SocketMuto and ends the attempt.
                eldadex.EnableCheckMuto(true);
                // The reply handler later expects the same host literal, plant code and password,
                // with enable set to true.
                eldadex.CallEvent(eldadex.dominaPlus.CreateMessage_IOT_SetCloudParameters(true, "cloud.plant.example", codice_impianto, password_impianto, false));
                // Returning leaves the wait indicator up until the reply handler or the
                // silent-socket handler hides it.
                return;
            }
        }

        // This point is also reached when ConnectEvent fails, not only when no usable address
        // arrives.
        ShowAlert(Resource.String.ELDADEX_TITLE_ERROR, Resource.String.ELDADEX_NOT_EXIST_PLANT);
        EldaDexDisconnect();
    }

    private void myMessageReceived_iot_GetCloudParameters(object sender, AVEbusSharp.AVEDominaPlus.EventArgs_MessageReceived_iot_GetCloudParameters e)
    {
        // All five values must match; for example, a correct code with a different password goes
        // to the identify error.
        if (e.result == true && e.plantCode == codice_impianto && e.pwd == password_impianto && e.ipAddr == "cloud.plant.example" && e.enable == true)
        {
            ShowAlert(Resource.String.ELDADEX_TITLE_SUCCESS, Resource.String.ELDADEX_SUCCESS);
            EldaDexDisconnect();

            // On success the label switches to the configured-plant text, and the save button
            // replaces the configure button.
            Activity.RunOnUiThread(() =>
            {
                txtTipo.Text = Resources.GetString(Resource.String.NUOVOIMPIANTO_TIPO_4).Replace("%1$s", codice_impianto).Replace("%2$s", nome_impianto);
                btnSave.Visibility = Android.Views.ViewStates.Visible;
                btnIOTConfigura.Visibility = Android.Views.ViewStates.Gone;
            });

        }
        else
        {
            EldaDexDisconnect();
            ShowAlert(Resource.String.ELDADEX_TITLE_ERROR, Resource.String.ELDADEX_IDENTIFY_ERROR);
        }

    }

    private void myMessageReceived_iot_SocketMuto(object sender, lantatec_ios.ServiceClasses.EventArgs_SocketMuto e)
    {
        // Turns the check off first so that teardown does not raise it again.
        eldadex.EnableCheckMuto(false);

        EldaDexDisconnect();
        ShowAlert(Resource.String.ELDADEX_TITLE_ERROR, Resource.String.ELDADEX_CONNECTED_SOCKETMUTO);
    }

    private void EldaDexDisconnect()
    {
        GlobalValues.HideWait();
        eldadex.Disconnect();
    }

    /// <summary>
    /// Every alert also stops silent-socket checking and hides the wait indicator. The message
    /// resource is formatted with the plant code and the name as arguments.
    /// </summary>
    private void ShowAlert(int title_resource, int message_resource)
    {
        eldadex.EnableCheckMuto(false);

        GlobalValues.HideWait();
        Activity.RunOnUiThread(() =>
        {
            AndroidX.AppCompat.App.AlertDialog.Builder alert = new AndroidX.AppCompat.App.AlertDialog.Builder(Activity, Resource.Style.MyAlert);
            alert.SetTitle(Resources.GetString(title_resource));
            alert.SetMessage(Resources.GetString(message_resource, codice_impianto, nome_impianto));

            alert.SetPositiveButton("OK", (senderAlert, args) =>
            {
            });

            alert.Show();
        });
    }
}
