/*
 * Binds one address-book row to its views and turns a tap on the row into a connection attempt for
 * the device stored in the device field. OnClick first rejects devices with no MAC address. For
 * IOT devices it then checks Wi-Fi and storage or media permissions, and it shows the wait overlay
 * only after those checks pass. It then connects locally on the calling thread, connects remotely
 * on a new thread, or, for other types, reconnects with the device's saved cookies. Errors are
 * reported through toasts or an alert posted to the UI thread of GlobalValues.mainVC.
 */
using System;
using System.Linq;
using System.Net;
using AndroidX.RecyclerView.Widget;
using Android.OS;
using Android.Views;
using Android.Widget;
using System.Threading;
using AndroidX.Core.Content;
using Android;
using Microsoft.Maui.Networking;

namespace LantaTec
{
    public class AddressBookViewHolder : RecyclerView.ViewHolder, View.IOnClickListener
	{
		public TextView Name { get; private set; }
		public TextView Master { get; private set; }
		public ImageView Cloud { get; private set; }
		public ImageView Impianto { get; private set; }
		public ImageView ImgStatoImpianto { get; private set; }
		public ImageView Notifications { get; private set; }
		public ImageView NoAddressIP { get; private set; }
		public ImageView Geoloc { get; private set; }
		public ImageButton Favourite { get; private set; }
		public ImageButton Settings { get; private set; }
		public ImageButton Trash { get; private set; }
		public ImageView FavouriteImage { get; private set; }
		public RelativeLayout PanelContainer { get; private set; }
		public LinearLayout MasterLayout { get; private set; }
		public LinearLayout Cell { get; private set; }

        public deviceInfo device;
		public deviceInfo deviceSelected;
        public AddressBookViewHolder(View itemView) : base(itemView)
		{
			Name = itemView.FindViewById<TextView>(Resource.Id.nameText);
			Cloud = itemView.FindViewById<ImageView>(Resource.Id.cloud);
			Notifications = itemView.FindViewById<ImageView>(Resource.Id.notifiche);
			Geoloc = itemView.FindViewById<ImageView>(Resource.Id.geoloc);
			NoAddressIP = itemView.FindViewById<ImageView>(Resource.Id.noaddressip);
			Impianto = itemView.FindViewById<ImageView>(Resource.Id.impianto);
			ImgStatoImpianto = itemView.FindViewById<ImageView>(Resource.Id.imgStatoImpianto);
			Favourite = itemView.FindViewById<ImageButton>(Resource.Id.imgFavoritePreferiti);
			Settings = itemView.FindViewById<ImageButton>(Resource.Id.imgSettings);
			Trash = itemView.FindViewById<ImageButton>(Resource.Id.imgTrash);
			MasterLayout = itemView.FindViewById<LinearLayout>(Resource.Id.masterLayout);
			Master = itemView.FindViewById<TextView>(Resource.Id.masterText);
			PanelContainer = itemView.FindViewById<RelativeLayout>(Resource.Id.panelcontainer);
			// A listener already attached to the row view is kept instead of replaced; only a view
			// without one gets this holder as its click handler.
			if (!itemView.HasOnClickListeners)
			{
				ItemView.SetOnClickListener(this);
			}

			Cell = ItemView.FindViewById<LinearLayout>(Resource.Id.list_item_container);
		}

		public void OnClick(View view)
		{
			// The device must be set before a click. A device without a MAC address cannot be reached,
			// and type 2 gets a different message from the other types.
			if (device.MACAddress == null || device.MACAddress == "")
			{
				if (device.type == (int)TypeDevices.AF927)
				{
					ErroreDevice(Resource.String.noAVEid_txt);
				}
				else
				{
					ErroreDevice(Resource.String.notradio_txt);
				}
				return;
			}

			/**
			 *  Connessione WIFI Device
			 */
			if (device.type == (int)TypeDevices.IOT)
			{
				if (device.Impianto == null)
				{
					// Wi-Fi is required only when Impianto is null; a device that has one skips
					// this check. The error returns before ShowWait, so no overlay is left on
					// screen.
					if (!Connectivity.ConnectionProfiles.Contains(ConnectionProfile.WiFi))
					{
						ErroreWifiNonTrovate();
						return;
					}
				}
				// From API 33 (Tiramisu) the media-image and media-video permissions are checked;
				// on older versions the external-storage read and write permissions are checked. A
				// missing permission stops the click.
				if (Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu)
				{
					if (ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadMediaImages) != Android.Content.PM.Permission.Granted || ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadMediaVideo) != Android.Content.PM.Permission.Granted)
					{
						ErrorePermessi();
						return;
					}
				}
				else
				{
					if (ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted || ContextCompat.CheckSelfPermission(GlobalValues.mainVC, Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
					{
						ErrorePermessi();
						return;
					}
				}
			}

            /**
             *  Processa la connessione attraverso la periferica scelta
             */
            GlobalValues.mainVC.RunOnUiThread(() => { GlobalValues.ShowWait("Loading"); });

			if (device.type == (int)TypeDevices.IOT)
			{
				if (!device.canRemoteConnect)
				{
					// A device that cannot connect remotely is reached by its local IP with a
					// fresh cookie container. The call runs on the click thread, so the overlay is
					// hidden only after it returns.
					ConnectionSupport.doConnectLocale(device.LocalIpAddress, new CookieContainer(), GlobalValues.mainVC);
					GlobalValues.HideWait();
				}
				else
				{
					// Remote-capable IOT devices connect on a new background thread so the UI
					// thread is not blocked; HideWait is not called on this path.
					new Thread(new ThreadStart(() =>
					{
						ConnectionSupport.ConnectToIOTDevice(device.LocalIpAddress,device.MACAddress,device.Impianto);
					})) .Start();
				}
			}
			else
			{
				// Other device types reuse the cookies saved for the device.
				var container = ConnectionSupport.getCookie(device);
				// The fifth argument is true when GlobalValues.rh reports no Wi-Fi.
				ConnectionSupport.doSavedConnect(GlobalValues.mainVC.loadingOverlay, device, GlobalValues.mainVC, container, !GlobalValues.rh.isWifi, false);
			}
		}

        private void ErroreWifiNonTrovate()
        { 
			GlobalValues.mainVC.RunOnUiThread(() =>
			{
				ConnectionSupport.MakeToast(Resource.String.erroreonull);
			});
		}

		private void ErrorePermessi()
		{
			GlobalValues.mainVC.RunOnUiThread(() =>
			{
				ConnectionSupport.MakeToast(Resource.String.erroreonpermissions);
			});
		}

		private void ErroreDevice(int resource)
		{
			// Hides the overlay before showing the alert; when called from OnClick's MAC check,
			// the overlay has not yet been shown.
			GlobalValues.HideWait();
			GlobalValues.mainVC.RunOnUiThread(() =>
			{
				var alert = new AndroidX.AppCompat.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.AppCompatAlertDialogStyle);
				alert.SetTitle(GlobalValues.mainVC.Resources.GetString(Resource.String.alert_txt));

				alert.SetMessage(GlobalValues.mainVC.Resources.GetString(resource));
				// OK only closes the dialog.
				alert.SetPositiveButton("OK", (senderAlert, args) =>
				{
					return;
				});
				alert.Show();
			});
		}
    }
}
