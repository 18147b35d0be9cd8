/*
 * Collects login details for the device held in GlobalValues.deviceInfoCurrent and starts the
 * login. OnCreate fills the form from that device: the picture is picked by device type through a
 * themed drawable name, the user and password fields are shown or hidden by type, and a saved
 * friendly name turns the save switch on. When the switch is on, the login handler writes the
 * entered values into the device and replaces its address book entry, matched by MAC address,
 * before saving the book. It then always copies the credentials into the device and passes it to
 * ConnectionSupport.doLogin with a cookie container chosen by server mode.
 */
using System;
using Android.App;
using Android.Widget;
using Android.OS;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using LantaTec.ServiceClasses;
using System.Net;
using Android.Views;
using Android.Views.InputMethods;

namespace LantaTec
{
    [Activity(Label = "LoginActivity"
        , ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait
        , WindowSoftInputMode = Android.Views.SoftInput.AdjustNothing
        , Exported = false, NoHistory = true)]
    public class LoginActivity : Activity
    {
        protected override void OnCreate(Bundle savedInstanceState)
        {
            APPTheme.Load(this);
            base.OnCreate(savedInstanceState);
            SetContentView(Resource.Layout.activity_login);
            deviceInfo device = GlobalValues.deviceInfoCurrent;
            // Defaults to false when the extra is absent and is passed unchanged to doLogin.
            bool remoteLogin = Intent.GetBooleanExtra("remoteLogin", false);
            EditText user = FindViewById<EditText>(Resource.Id.edUser);
            EditText pwd = FindViewById<EditText>(Resource.Id.edPassword);
            EditText name = FindViewById<EditText>(Resource.Id.edName);
            Switch swSave = FindViewById<Switch>(Resource.Id.swSave);
            TextView title = FindViewById<TextView>(Resource.Id.titolo);
            TextView titleLogin = FindViewById<TextView>(Resource.Id.titleLogin);
            ImageView logo = FindViewById<ImageView>(Resource.Id.logoredid);
            logo.SetImageDrawable(this.Resources.GetDrawable(Resource.Drawable.logo_ave));
            ImageView immagine = FindViewById<ImageView>(Resource.Id.impiantoTipo);
            string nomeImmagineDrawable = "impianto_tipo_" + device.type.ToString();
            // The id is read by reflection from the generated Resource.Drawable field with the
            // themed name, e.g. type 3 looks up the themed form of impianto_tipo_3; a type with no
            // such field makes GetField return null and this call throw.
            int resourceId = (int)typeof(Resource.Drawable).GetField(APPTheme.ImageThemed(nomeImmagineDrawable)).GetValue(null);
            immagine.SetImageResource(resourceId);

            Button login = FindViewById<Button>(Resource.Id.loginButton);
            // The name field is needed only when the device is saved, so its visibility follows
            // the switch.
            swSave.CheckedChange += (sender, e) => {
                name.Visibility = (swSave.Checked ? ViewStates.Visible : ViewStates.Gone);
            };
            // TS01 and BRARERIO ask for user and password; AF927 hides both and uses the routers
            // module title; any other type keeps the layout's default visibility and title.
            switch (device.type)
            {
                case (int)TypeDevices.TS01:
                    user.Visibility = ViewStates.Visible;
                    pwd.Visibility = ViewStates.Visible;
                    titleLogin.Text = this.Resources.GetString(Resource.String.LoginTitleKnx);
                    break;
                case (int)TypeDevices.BRARERIO:
                    user.Visibility = ViewStates.Visible;
                    pwd.Visibility = ViewStates.Visible;
                    titleLogin.Text = this.Resources.GetString(Resource.String.LoginTitleKnx);
                    break;
                case (int)TypeDevices.AF927:
                    user.Visibility = ViewStates.Gone;
                    pwd.Visibility = ViewStates.Gone;
                    titleLogin.Text = this.Resources.GetString(Resource.String.LoginTitleRoutersModule);
                    break;
                default:
                    break;
            }

            // Done on the password keyboard acts as the login button and then hides the keyboard;
            // any other action is left unhandled so the default editor behaviour runs.
            pwd.EditorAction += (sender, e) =>
            {
                if (e.ActionId == ImeAction.Done)
                {
                    login.PerformClick();
                    InputMethodManager imm = (InputMethodManager)this.GetSystemService(Android.Content.Context.InputMethodService);
                    imm.HideSoftInputFromWindow(pwd.WindowToken, HideSoftInputFlags.None);
                }
                else
                {
                    e.Handled = false;
                }
            };
            // A null friendly name means the device has no saved entry, so the form starts with
            // saving off; otherwise setting Checked to true fires the handler above, which shows
            // the name field.
            if (device.friendlyDesc == null)
            {
                swSave.Checked = false;
                name.Visibility = ViewStates.Gone;
            }
            else
            {
                swSave.Checked = true;
                if (device.username != null)
                {
                    user.Text = device.username;
                }
                name.Text = device.friendlyDesc;
            }

            login.Click += (sender, e) => {
                if (swSave.Checked)
                {
                    device.password = pwd.Text.Trim();
                    // The username is taken only when its field is shown, so AF927 devices keep
                    // the username they already had.
                    if (user.Visibility == ViewStates.Visible)
                    {
                        device.username = user.Text;
                    }
                    device.friendlyDesc = name.Text;
                    // Entries are keyed by MAC address: the first match is removed and the updated
                    // device appended, so a saved device moves to the end of the book.
                    List<deviceInfo> book = AddressBookManager.GetAddressBook();
                    if (book.Any(x => x.MACAddress == device.MACAddress))
                    {
                        book.Remove(book.First(x => x.MACAddress == device.MACAddress));
                    }
                    book.Add(device);
                    AddressBookManager.SaveAddressBook(book);
                }

                // Credentials are copied again so the login uses the typed values even when saving
                // is off.
                if (user.Visibility == ViewStates.Visible)
                {
                    device.username = user.Text;
                }
                device.password = pwd.Text.Trim();
                // With the new server and a device that can connect remotely, the cookie container
                // for the device's Impianto is reused; otherwise each login starts with an empty
                // container.
                if (GlobalValues.useNewServer && device.canRemoteConnect)
                {
                    ConnectionSupport.doLogin(this, device, remoteLogin, ConnectionSupport.GetCookieContainer(device.Impianto), false);
                }
                else
                {
                    ConnectionSupport.doLogin(this, device, remoteLogin, new CookieContainer(), false);
                }
            };
        }
    }
}
