/*
 * Fills address-book rows in a RecyclerView from a list of device records. Each row's icons,
 * colours and controls are chosen from the record's type, MAC, password and remote fields, and
 * from global settings such as login and advanced options. Click handlers for settings, delete and
 * favourite are attached once per recycled view and read the row position from the holder when
 * clicked. Drag reordering and swipe dismissal change the shared devices list in place and notify
 * the view. A long press hands the row holder to the drag-start listener.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using LantaTec.ServiceClasses;
using _Microsoft.Android.Resource.Designer;

namespace LantaTec
{
	public class AddressBookRVAdapter : RecyclerView.Adapter, ITemTouchHelperAdapter, View.IOnLongClickListener
	{
		/// <summary>
		/// Held by reference, so reorders and removals made here also change the caller's list.
		/// </summary>
		public List<deviceInfo> devices;
		readonly IOnStartDragListener _mDragStartListener;
		readonly IOnDeviceIOTItemListener _mIOTListener;

		public string[] types = { "TS01", "WEBSERVER", "BURGLAR_ALARM", "IOT_Wireless" };

		public AddressBookRVAdapter(List<deviceInfo> items, IOnStartDragListener mDragStartListener, IOnDeviceIOTItemListener mIOTListener)
		{
			devices = items;

			this._mDragStartListener = mDragStartListener;
			this._mIOTListener = mIOTListener;
		}

		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			//inflamos la vista con nuestro Layout.xml y se creael viewHolder y se retorna
			//el viewHolder se completa con el metodo OnBindViewHolder
			View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.cell_addressbook, parent, false);
			return new AddressBookViewHolder(itemView);
		}


		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			deviceInfo device = devices[position];
			//casteamos el viewHolder
			var vh = holder as AddressBookViewHolder;
			// The drawable id is found by reflection from a field name built from the device type,
			// e.g. type 2 gives "impianto_tipo_2" before APPTheme.ImageThemed; if the resulting
			// name matches no drawable field, GetField returns null and this line throws.
			int imageId = (int)typeof(global::_Microsoft.Android.Resource.Designer.ResourceConstant.Drawable).GetField(APPTheme.ImageThemed("impianto_tipo_" + devices[position].type)).GetValue(null);


			vh.Impianto.SetImageResource(imageId);
			//Setea la funcion al hacer long click en la vista
			holder.ItemView.Tag = vh;
			holder.ItemView.SetOnLongClickListener(this);

			// Selectable background
			TypedValue outValue;
			// Default theme background; rows without a MAC replace it just below.
			outValue = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.selectableItemBackground);
			vh.Cell.SetBackgroundResource(outValue.ResourceId);

			// The existing layout params are copied so only the three margins change; the values
			// are in pixels.
			vh.ItemView.LayoutParameters = new LinearLayout.LayoutParams(vh.ItemView.LayoutParameters)
			{
				TopMargin = 40,
				LeftMargin = 10,
				RightMargin = 10,

			};

			vh.device = device;
			// A null or empty MAC gets the alternate status colour and the noimp background
			// attribute from the theme.
			if (devices[position].MACAddress == null || devices[position].MACAddress == "")
			{
				vh.ImgStatoImpianto.SetBackgroundColor(Color.ParseColor("#7FAAAAAA"));
				outValue = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.noimp_selectableItemBackground);
				vh.Cell.SetBackgroundResource(outValue.ResourceId);
			}
			else
				vh.ImgStatoImpianto.SetBackgroundColor(Color.ParseColor("#7F9AE3FD"));

			vh.Name.Text = devices[position].friendlyDesc;
			// The suffix is appended only for remote-capable devices while the remote helper
			// reports offline.
			if (devices[position].canRemoteConnect && !GlobalValues.rh.isOnline)
				vh.Name.Text += GlobalValues.mainVC.Resources.GetString(Resource.String.RemoteConnectionUnavailable);

			if (devices[position].Notifications)
				vh.Notifications.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.bell_on));
			else
				vh.Notifications.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.bell_off));

			// Must follow the Notifications branch: an IOT device without an Impianto always shows
			// the bell off, whatever its flag.
			if (devices[position].type == (int)TypeDevices.IOT && devices[position].Impianto == null)
			{
				vh.Notifications.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.bell_off));
			}

			if (devices[position].GeoLocalization)
				vh.Geoloc.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.corners));
			else
				vh.Geoloc.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.corners_off));


			// Same override for location: AF927 and IOT rows always show it off.
			if (devices[position].type == (int)TypeDevices.AF927 || devices[position].type == (int)TypeDevices.IOT)
				vh.Geoloc.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.corners_off));

			if (GlobalValues.showadvancedoption)
			{
				vh.Notifications.Visibility = ViewStates.Visible;
				vh.Geoloc.Visibility = ViewStates.Visible;
			}
			else
			{
				vh.Notifications.Visibility = ViewStates.Gone;
				vh.Geoloc.Visibility = ViewStates.Gone;
			}

			// Holders are recycled, so the IP warning and trash state are reset on every bind;
			// otherwise a previous row's settings would remain.
			vh.NoAddressIP.Visibility = ViewStates.Gone;

			vh.Trash.SetBackgroundResource(Resource.Drawable.icon_trash);
			vh.Trash.Visibility = ViewStates.Gone;
			vh.Trash.Enabled = false;

			// For IOT rows the trash is shown only when a local file exists, and it is enabled
			// only when there is no Impianto.
			if (devices[position].type == (int)TypeDevices.IOT)
			{
				vh.Settings.Visibility = ViewStates.Visible;

				if (devices[position].existFileIOTLocal)
					vh.Trash.Visibility = ViewStates.Visible;

				if (devices[position].Impianto == null)
				{
					vh.Trash.Enabled = true;
					if (devices[position].canRemoteConnect)
						vh.Name.Text += " - ROUTER";
					else
						vh.Name.Text += " - ACCESS POINT";

					// Devices saved locally from a search get the orange pair of status colour and
					// trash icon; the others get the green pair.
					if (this.devices[position].isLocaleSalvatodaRicerca())
					{
						vh.ImgStatoImpianto.SetBackgroundColor(Color.ParseColor("#FBB03B"));
						vh.Trash.SetBackgroundResource(Resource.Drawable.icontrash_orange);
					}
					else
					{
						vh.ImgStatoImpianto.SetBackgroundColor(Color.ParseColor("#AA32a862"));
						vh.Trash.SetBackgroundResource(Resource.Drawable.icontrash_green);
					}

					// The warning appears only for an empty, non-null address; a null address
					// leaves it hidden.
					if (this.devices[position].LocalIpAddress != null && this.devices[position].LocalIpAddress.Length <= 0)
						vh.NoAddressIP.Visibility = ViewStates.Visible;

				}

				// The first matching branch wins, e.g. originallyLocal with a saved search and an
				// Impianto gives the after-scan icon, while originallyLocal alone gives
				// edit_onlocal.
				if (devices[position].originallyLocal && devices[position].isLocaleSalvatodaRicerca() && devices[position].Impianto != null)
					vh.Settings.SetBackgroundResource(Resource.Drawable.edit_onlocal_afterscan);
				else
				if (devices[position].isLocaleSalvatodaRicerca() && devices[position].Impianto == null)
					vh.Settings.SetBackgroundResource(Resource.Drawable.edit_onlocal_afterscan);
				else
				if (devices[position].originallyLocal)
					vh.Settings.SetBackgroundResource(Resource.Drawable.edit_onlocal);
				else
					vh.Settings.SetBackgroundResource(Resource.Drawable.edit_iot);
			}
			else
				vh.Settings.Visibility = ViewStates.Gone;

			// The click handler is attached only once per recycled view, so the tag supplies the
			// row's holder, whose position is read at click time.
			vh.Settings.Tag = vh;
			if (!vh.Settings.HasOnClickListeners)
				vh.Settings.Click += SettingClickActionHandler;

			// The lambda captures this holder, which stays paired with its view, so LayoutPosition
			// at click time picks the row shown now.
			if (!vh.Trash.HasOnClickListeners)
				vh.Trash.Click += (sender, e) =>
				{
					DisplayCustomDialog(GlobalValues.mainVC.Resources.GetString(Resource.String.ConfirmDelete),
																		GlobalValues.mainVC.Resources.GetString(Resource.String.ConfirmDeleteMessage),
																		GlobalValues.mainVC.Resources.GetString(Resource.String.ConfirmDeleteNegativeBtn),
																		GlobalValues.mainVC.Resources.GetString(Resource.String.ConfirmDeletePositiveBtn),
																		devices[vh.LayoutPosition]);
				};

			// Favourite is off without a password (non-IOT) or when logged out; if that device was
			// the favourite, binding it clears the stored favourite.
			bool isFavourite = ConnectionSupport.isFavourite(devices[position].MACAddress);
			if ((devices[position].password == null && devices[position].type != (int)TypeDevices.IOT) || !GlobalValues.loggedIn)
			{
				vh.Favourite.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.favourite_off));
				if (isFavourite)
					ConnectionSupport.setFavourite(null);
			}
			else
			{
				vh.Favourite.Visibility = ViewStates.Visible;
				if (isFavourite)
					vh.Favourite.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.favourite_on));
				else
					vh.Favourite.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.favourite_off));
			}

			if (!vh.Favourite.HasOnClickListeners)
				vh.Favourite.Click += (object sender, EventArgs e) =>
				{
					// Same rule as at bind time: a non-IOT device without a password ignores the
					// tap.
					if (devices[vh.LayoutPosition].type != (int)TypeDevices.IOT && devices[vh.LayoutPosition].password == null)
						return;
					if (ConnectionSupport.isFavourite(devices[vh.LayoutPosition].MACAddress))
					{
						ConnectionSupport.setFavourite(null);
						ConnectionSupport.MakeToast(Resource.String.RemovedFavourite);
					}
					else
					{
						ConnectionSupport.setFavourite(devices[vh.LayoutPosition].MACAddress);
						ConnectionSupport.MakeToast(Resource.String.AddedFavourite);
					}
					// Every row is rebound so the star on the previously favourite row is updated
					// too.
					NotifyDataSetChanged();

				};

			//Maneja backups
			devices[position].isMaster = true;
			// Only the first slave is shown. Its description is split on " - ", e.g. "Main -
			// Backup" gives "Backup"; any other part count shows the whole text.
			if (devices[position].isMaster && devices[position].slaves.Count > 0)
			{
				string[] descriptionParts = devices[position].slaves[0].description.Split(" - ");
				if (descriptionParts.Length == 2)
					vh.Master.Text = descriptionParts[1].Trim();
				else
					vh.Master.Text = devices[position].slaves[0].description;
				vh.MasterLayout.Visibility = ViewStates.Visible;
			}
			else
			{
				vh.MasterLayout.Visibility = ViewStates.Gone;
			}

			if (devices[position].canRemoteConnect)
			{
				// The cloud is greyed when offline, logged out or without a MAC; otherwise Status
				// 0 gives the no-remote icon.
				if (!GlobalValues.rh.isOnline || !GlobalValues.loggedIn || devices[position].MACAddress == null || devices[position].MACAddress == "")
					vh.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_disactive));
				else
				if (devices[position].Status == 0)
					vh.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_no_rc));
				else
					vh.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud));
			}
			else
				vh.Cloud.SetImageDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.cloud_no_rc));

		}


		void SettingClickActionHandler(object sender, EventArgs e)
		{
			// The tag holds the holder set in OnBindViewHolder; its position stays right after rows shift.
			int pos = ((AddressBookViewHolder)((ImageButton)sender).Tag).LayoutPosition;
			this._mIOTListener.OnOpenSettingIOT(devices[pos]);
		}

		public override int ItemCount
		{
			get { return this.devices.Count; }
		}
		/// <summary>
		/// Only the removed position is notified, so just that row is animated out.
		/// </summary>
		public void OnItemDismiss(int position)
		{
			deviceInfo device = this.devices[position];
			this.devices.Remove(device);
			this.NotifyItemRemoved(position);
		}

		/// <summary>
		/// After RemoveAt the later items shift, so Insert at newIndex leaves the item at newIndex,
		/// e.g. [A,B,C] moving 0 to 2 gives [B,C,A]; both end rows are then rebound.
		/// </summary>
		public bool OnItemMove(int oldIndex, int newIndex)
		{
			deviceInfo movedDevice = this.devices[oldIndex];
			this.devices.RemoveAt(oldIndex);
			this.devices.Insert(newIndex, movedDevice);
			this.NotifyItemMoved(oldIndex, newIndex);
			this.NotifyItemChanged(oldIndex);
			this.NotifyItemChanged(newIndex);
			return true;
		}

		public bool OnLongClick(View view)
		{
			// Returning true consumes the long press so no click follows it.
			this._mDragStartListener.OnStartDrag((AddressBookViewHolder)view.Tag);
			return true;
		}

		//MODAL
		Task<string> DisplayCustomDialog(string dialogTitle, string dialogMessage, string dialogPositiveBtnLabel, string dialogNegativeBtnLabel, deviceInfo dev)
		{
			// The returned task is completed only in the negative-button handler, with that
			// button's label.
			var tcs = new TaskCompletionSource<string>();
			AlertDialog.Builder alert = new AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.AlertDialog);
			alert.SetTitle(dialogTitle);
			alert.SetMessage(dialogMessage);
			alert.SetPositiveButton(dialogPositiveBtnLabel, (senderAlert, args) =>
			{
				GlobalValues.mainVC.RunOnUiThread(new Action(() =>
				{
					// Every stored IOT entry whose RNMac equals the device's MAC is dropped; the
					// book is saved and the listener reloads the list even when nothing matched.
					List<deviceInfoIOT> iotBook = AddressBookManager.GetIOTBook();
					if (iotBook.Exists(x => x.RNMac == dev.MACAddress))
						iotBook.RemoveAll(x => x.RNMac == dev.MACAddress);
					AddressBookManager.SaveIOTBook(iotBook);
					this._mIOTListener.OnReloadData();
				}));
			});
			alert.SetNegativeButton(dialogNegativeBtnLabel, (senderAlert, args) =>
			{
				tcs.SetResult(dialogNegativeBtnLabel);
			});
			Android.App.Dialog dialog = alert.Create();
			dialog.Show();

			return tcs.Task;
		}

	}

}
