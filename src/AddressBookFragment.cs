/*
 * Shows the user's systems in a RecyclerView built from three sources: the saved address book, the
 * server's device list when logged in, and the locally stored IoT book. updateTableSource merges
 * them into locAB. reloadList copies the result into GlobalValues.ramDevices and hands the
 * non-pending entries to UpdateAdapter, which refills the adapter's list on the UI thread, sorted
 * by name. The first load and each pull-to-refresh run in the background and take locABLock, so
 * those rebuilds do not overlap. Drag reordering is possible only after EnableOrder(true), and
 * setAddressBookCallback must be called before data arrives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;
using LantaTec.Fragments;
using lantatec_ios.ServiceClasses;

namespace LantaTec
{
	public class AddressBookFragment : AndroidX.Fragment.App.Fragment, IOnStartDragListener, IOnDeviceIOTItemListener
	{
		private RecyclerView table;
	    private AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout refresher;
		private LinearLayoutManager mLayoutManager;
		private Android.Widget.TextView emptystate;
		private TextView invitationsPanel;


		/// <summary>
		/// Working list for the merge. It is replaced on each rebuild and read by reloadList and
		/// loadLocalIOT, which act on whatever it holds at that moment.
		/// </summary>
		private List<deviceInfo> locAB;

		/// <summary>
		/// Held by each background update, so a pull-to-refresh waits for the update running.
		/// </summary>
		private readonly object locABLock = new object();

		/// <summary>
		/// The list instance given to the adapter's constructor. UpdateAdapter clears and refills
		/// it in place rather than replacing it, then notifies the adapter.
		/// </summary>
		private List<deviceInfo> locAdapter;

		private ItemTouchHelper _mItemTouchHelper;
		private AddressBookRVAdapter resourceAdapter;

		/// <summary>
		/// Gate for OnStartDrag; EnableOrder sets it together with attaching or detaching the touch
		/// helper.
		/// </summary>
		bool enableReorder = false;


		/// <summary>
		/// Receives the item count on every adapter update. UpdateAdapter calls it without a null
		/// check, so it must be set first.
		/// </summary>
		private AddressBookInterface _adBookCallback;

		public override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

		}

		public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
		{
			var rootView = inflater.Inflate(Resource.Layout.fragment_addressbook, container, false);

			//set handle to input
			table = rootView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
			emptystate = rootView.FindViewById<Android.Widget.TextView>(Resource.Id.emptyElement);
			invitationsPanel = rootView.FindViewById<TextView>(Resource.Id.invitationsPanel);
			invitationsPanel.Text = Resources.GetString(Resource.String.invitations_wait);

			 refresher = rootView.FindViewById<AndroidX.SwipeRefreshLayout.Widget.SwipeRefreshLayout>(Resource.Id.refresher);

			emptystate.Visibility = ViewStates.Gone;
			mLayoutManager = new LinearLayoutManager(Activity);


			locAdapter = new List<deviceInfo>();


		resourceAdapter=new AddressBookRVAdapter(locAdapter,this,this);



		// The touch helper is created here but not attached to the table; EnableOrder decides
		// that.
		AndroidX.RecyclerView.Widget.ItemTouchHelper.Callback callback = new SimpleItemTouchHelperCallback(resourceAdapter);
			_mItemTouchHelper = new ItemTouchHelper(callback);
			table.SetAdapter(resourceAdapter);

			 // Pull-to-refresh rereads the saved address book and rebuilds in the background. It
			 // always stops the spinner on the UI thread afterwards, including when offline.
			 refresher.Refresh += (sender, args) =>
				{
					//Aggiornamento table
					 Task.Factory.StartNew(() => {
						lock (locABLock)
						{
							locAB = AddressBookManager.GetAddressBook();
						   // When offline, nothing is rebuilt and a toast is shown; the adapter
						   // keeps the entries it already shows.
						   var online = new ReachabilityHelper().isOnline;


						   if (online == true)
						   {
							   updateTableSource();
						   }
						   else
	                       {
							   ConnectionSupport.MakeToast(Resource.String.connection_remote_fail);
						   }
						   Activity.RunOnUiThread(() => refresher.Refreshing = false);
						}



				   }

					);
					
				};



			// First load, started as the view is created. TaskScheduler.Default runs it on the
			// thread pool, so inflation returns at once.
			Task.Factory.StartNew(() =>
			{
				lock (locABLock)
				{
                      
	                       locAB = AddressBookManager.GetAddressBook();
		                   var online = new ReachabilityHelper().isOnline; //questo tramite NET
		                   if (online == true)
		                   {
			                  updateTableSource();
		                   }
		                   else
		                   {
			                   ConnectionSupport.MakeToast(Resource.String.connection_remote_fail);

		                   }


				}
               }, CancellationToken.None, TaskCreationOptions.None, TaskScheduler.Default
			   );
		
			
			//Alert inviti
			invitationsPanel.Click += (sender,
			e) =>
			{
				
					Android.Content.Intent intent;
					var uri = Android.Net.Uri.Parse("https://" + GlobalValues.connectionHost + "/sinottico2.0/UI/listImpianti.php");
					intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
					Activity.StartActivity(intent);
				

			};

			return rootView;
		}

		/// <summary>
		/// Rebuilds the device list; when devices is given, it shows just those and skips the
		/// merge. It returns at once when the fragment is detached (Activity null), before the
		/// loading overlay is shown. Otherwise the finally block always hides the overlay it
		/// showed.
		/// </summary>
		public void updateTableSource(List<deviceInfo> devices = null)
		{
			if (Activity == null)
				return;
			
			if (GlobalValues.mainVC != null)
			{
				GlobalValues.mainVC.showLoadingOverlay(true);
			}


			try
			{

				if (devices != null && Activity != null)
				{
					UpdateAdapter(devices);
				}
				else
				{

					List<deviceInfo> resDevices = new List<deviceInfo>();
					if (GlobalValues.loggedIn == true && Activity != null)
					{
						try
						{

							 // Rereads the saved address book so the merge starts from what is
							 // stored.
							 locAB= AddressBookManager.GetAddressBook();

							List<deviceInfo> devicesRemote=ConnectionSupport.getRemoteDevicesList();

							// Merges by Impianto. A remote device already known locally copies its
							// remote fields onto the local entry, which is marked remotely
							// reachable; the MAC address is copied only for IOT-type devices with
							// a non-empty one. An unknown remote device is added as is, marked
							// reachable and not originally local.
							foreach (deviceInfo dev in devicesRemote)
							{

								if (locAB.Any(x => x.Impianto == dev.Impianto))
								{
									deviceInfo locDevice = locAB.First(x => x.Impianto == dev.Impianto);
									locDevice.friendlyDesc = dev.friendlyDesc;
									locDevice.LocalIpAddress = dev.LocalIpAddress;
									locDevice.type = dev.type;
									locDevice.Latitude = dev.Latitude;
									locDevice.Longitude = dev.Longitude;
									locDevice.canRemoteConnect = true;
									locDevice.Status = dev.Status;
									locDevice.GeoLocalization = dev.GeoLocalization;
									locDevice.Notifications = dev.Notifications;
									locDevice.isPending = dev.isPending;
									locDevice.isMaster=dev.isMaster;
									locDevice.slaves=dev.slaves;
									locDevice.masters=dev.masters;
									if(dev.type==(int)TypeDevices.IOT && dev.MACAddress!=null && dev.MACAddress!="")
									  locDevice.MACAddress = dev.MACAddress;

								}
								else
								{
									
										dev.canRemoteConnect = true;
										dev.originallyLocal = false;
										locAB.Add(dev);
									
								}

							
							}

							// Only entries whose Impianto the server returned are saved, but locAB
							// also keeps the local-only ones, so they are still displayed. For
							// example, local A,B and remote B,C give saved B,C and displayed
							// A,B,C.
							foreach (deviceInfo dev in locAB)
							{
							
								if (devicesRemote.Any(x => x.Impianto == dev.Impianto))
								{
									resDevices.Add(dev);
		
								}		
							}

							// An empty remote list leaves the saved book unchanged.
							if (devicesRemote.Count > 0)
							{
								AddressBookManager.SaveAddressBook(resDevices);
							}
		
							// IoT entries are attached after the merge, so they are matched by MAC
							// against both local and remote devices.
							loadLocalIOT();
	

							int count = 0;

							var enabled = Android.Provider.Settings.Secure.GetString(Context.ContentResolver, Android.Provider.Settings.Secure.LocationProvidersAllowed);

							bool isLocationEnabled = !Android.Text.TextUtils.IsEmpty(enabled);

							var pm = Context.PackageManager;
							bool permCoarseLocation = pm.CheckPermission(Android.Manifest.Permission.AccessCoarseLocation, Context.PackageName) == Android.Content.PM.Permission.Granted;
							bool permFineLocation = pm.CheckPermission(Android.Manifest.Permission.AccessFineLocation, Context.PackageName) == Android.Content.PM.Permission.Granted;

							reloadList();


						}
						catch (Exception ex)
						{
							// Any failure in the merge shows a generic error, and reloadList is
							// skipped, so the adapter keeps its previous contents.
							ConnectionSupport.MakeToast(Resource.String.error_generic);
						}
					}

					else
					{

						// When logged out, only devices from the local IoT book are shown.
						locAB = new List<deviceInfo>();
						loadLocalIOT();

						reloadList();


				  // locAB.Count includes the IoT entries just added. When it is zero, reloadList
				  // has already queued the impianti_absent text; this runs after it on the UI
				  // thread, so no_devices is what stays on screen.
				  if (locAB.Count == 0)
				     Activity.RunOnUiThread(() =>
							{
								try
								{
									emptystate.Visibility = ViewStates.Visible;
									emptystate.Text = Resources.GetString(Resource.String.no_devices);
								}
								catch
								{
	
								}
							}
							);
					}
					}



			}
			catch 
			{
				
				// Errors outside the merge's own try block are only logged.
				Console.WriteLine("Errore non gestito nell'aggiornamento lista dispositivi");
			}
			finally
			{
				if (GlobalValues.mainVC != null)
					GlobalValues.mainVC.showLoadingOverlay(false);

			}

		}

        /// <summary>
        /// Publishes locAB to GlobalValues.ramDevices, pending entries included, then on the UI
        /// thread shows only the non-pending ones. The invitations panel appears when at least one
        /// entry is pending. The empty-state check reads the adapter's count after UpdateAdapter,
        /// whose RunOnUiThread runs inline because this is already the UI thread.
        /// </summary>
        public void reloadList()
        {
             GlobalValues.ramDevices.Clear();

             foreach (deviceInfo dev in locAB)
             {
                  GlobalValues.ramDevices.Add(dev);
             }

            // Captures the current list reference, so a later rebuild that assigns a new list to
            // locAB does not change what this update shows.
            var list = locAB;
            Activity.RunOnUiThread(() => {
	            var result = list.Where(x => x.isPending == false).ToList();
	            UpdateAdapter(result);
	            if (list.Any(x => x.isPending == true))
		            invitationsPanel.Visibility = ViewStates.Visible;
	            else
		            invitationsPanel.Visibility = ViewStates.Gone;

	            if (((AddressBookRVAdapter)table.GetAdapter()).devices.Count == 0)
	            {
		            emptystate.Visibility = ViewStates.Visible;
		            emptystate.Text = Resources.GetString(Resource.String.impianti_absent);
	            }
	            else
	            {
		            emptystate.Visibility = ViewStates.Gone;

	            }

            });
			
		}
			


		/// <summary>
		/// Attaches the local IoT book to locAB, matching each IoT entry to a device by MAC
		/// address. Matched devices get the stored password and existFileIOTLocal. Unmatched IoT
		/// entries become new IOT-type devices.
		/// </summary>
		public void loadLocalIOT()
		{


			// Clears originallyLocal on every entry first, so only devices matched below, and only
			// those with an Impianto, end up true.
			foreach (deviceInfo dev in locAB)
			{
				dev.originallyLocal = false;
					
		  }

			bool changeIOT = false;
			List<deviceInfoIOT> iotToRemove = new List<deviceInfoIOT>();

			List<deviceInfoIOT> allIot=AddressBookManager.GetIOTBook();

			foreach (var iot in allIot.ToList())
			{
                          
				if (locAB.Any(x => (x.MACAddress == iot.RNMac)))
				{
					var orig=locAB.Any(x => (x.MACAddress == iot.RNMac && x.Impianto == null));
					deviceInfo localDevice = locAB.First(x => (x.MACAddress == iot.RNMac));

					if (localDevice.Impianto != null)
					{
						 localDevice.originallyLocal = true;
					}
					localDevice.password = iot.Pwd;

					// The device's friendlyDesc wins: the IoT book's name is overwritten, and the
					// book is saved after the loop.
					if (localDevice.friendlyDesc != iot.NomeImpianto)
					{
						iot.NomeImpianto = localDevice.friendlyDesc;
						changeIOT = true;
					}
					localDevice.existFileIOTLocal = true;
				}
				else
				{
					deviceInfo iotDevice=new deviceInfo();
					iotDevice.LocalIpAddress = iot.IpAddress;
					// Uses NomeImpianto as the display name, or Ssid when that is null. The device
					// counts as remotely reachable only if the IoT entry has a router.
					if(iot.NomeImpianto!=null)
						iotDevice.friendlyDesc=iot.NomeImpianto;
					else
						iotDevice.friendlyDesc = iot.Ssid;
					iotDevice.originallyLocal = false;
					iotDevice.existFileIOTLocal = true;
					iotDevice.type = (int)TypeDevices.IOT;
					iotDevice.MACAddress = iot.RNMac;
					iotDevice.password = iot.Pwd;
					iotDevice.canRemoteConnect = iot.HasRouter;
					locAB.Add(iotDevice);
					iotToRemove.Add(iot);

				}

				// For logged-in users, entries still flagged mustSendToCloud are uploaded in the
				// background; the upload clears the flag itself.
				if (GlobalValues.loggedIn==true && iot.mustSendToCloud == true)
				{
					LoadIOTDataInCloud(iot);
				}




              

			}

			// The IoT book is written only when a name was changed.
			if(changeIOT==true)
			    AddressBookManager.SaveIOTBook(allIot);
		}


	 /// <summary>
	 /// Held while an upload reads, edits and saves the IoT book, so uploads ending together keep each other's change.
	 /// </summary>
	 static readonly object iotBookLock = new object();

	 /// <summary>
	 /// Uploads in a background task that the caller does not wait for. On success it rereads the
	 /// IoT book instead of editing the passed object, finds the entry by MeshID, clears
	 /// mustSendToCloud and saves. If the entry is gone, nothing is written; on failure the flag
	 /// stays set, so a later loadLocalIOT tries again.
	 /// </summary>
	 public void LoadIOTDataInCloud(deviceInfoIOT iot)
	{
		Task.Run(async () =>
		{
			if (EldaDex.SaveIOTCloudData(iot))

			{
				lock (iotBookLock)
				{
					var allIot=AddressBookManager.GetIOTBook();
					deviceInfoIOT iotToEdit = allIot.Find(x=>x.MeshID==iot.MeshID);
					if (iotToEdit != null)
					{
					  iotToEdit.mustSendToCloud = false;
					  AddressBookManager.SaveIOTBook(allIot);
					}
				}

			}
		}).ConfigureAwait(false);
	}

	/// <summary>
	/// Replaces the fragment container with the new-system form, added to the back stack so Back
	/// returns to the list.
	/// </summary>
	public void NuovoImpianto()
	{
		FragmentTransaction transaction = FragmentManager.BeginTransaction();
		NuovoImpiantoFragment fragment = new NuovoImpiantoFragment();
		transaction.Replace(Resource.Id.fragment_container, fragment);
		transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
		transaction.AddToBackStack(null);
		transaction.Commit();
	}


		/// <summary>
		/// Returns when detached. On the UI thread it reports the count, replaces locAdapter's
		/// contents with newDevices sorted by friendlyDesc, and redraws.
		/// </summary>
		public void UpdateAdapter(List<deviceInfo> newDevices)
		{
			if (Activity == null)
				return;

			Activity.RunOnUiThread(() =>
			{

				_adBookCallback.hasItem(newDevices.Count);

				locAdapter.Clear();
				locAdapter.AddRange(newDevices.OrderBy(x => x.friendlyDesc).ToList<deviceInfo>());
				resourceAdapter.NotifyDataSetChanged();
				table.SetLayoutManager(mLayoutManager);

			});
      

		}


		/// <summary>
		/// Attaching the touch helper to null detaches it, so drags stop when order is false.
		/// </summary>
		public void EnableOrder(bool order)
		{
	
			if (order == true)
				_mItemTouchHelper.AttachToRecyclerView(table);
			else
				_mItemTouchHelper.AttachToRecyclerView(null);

			enableReorder = order;

		}



		public void OnStartDrag(RecyclerView.ViewHolder viewHolder)
		{
		
			if(enableReorder==true)
			    _mItemTouchHelper.StartDrag(viewHolder);
		}


		public void setAddressBookCallback(AddressBookInterface callback)
		{

			_adBookCallback = callback;
		}



		/// <summary>
		/// Rebuilds on the caller's thread without taking locABLock; the spinner changes are posted
		/// to the refresher's message queue.
		/// </summary>
		public void OnReloadData()
		{
			refresher.Post(() => { refresher.Refreshing = true; });

			updateTableSource();

			refresher.Post(() => { refresher.Refreshing = false; });


		}



		/// <summary>
		/// Opens the IoT settings screen for the given device, added to the back stack.
		/// </summary>
		public void OnOpenSettingIOT(deviceInfo deviceInfo)
		{
		   FragmentTransaction transaction = FragmentManager.BeginTransaction();
		   SettingsIOTFragment fragment = new SettingsIOTFragment(deviceInfo);
		   transaction.Replace(Resource.Id.fragment_container, fragment);
		   transaction.SetTransition(FragmentTransaction.TransitFragmentFade);
		   transaction.AddToBackStack(null);
		   transaction.Commit();


		}


		public override void OnResume()
		{
			base.OnResume();

			GlobalValues.mainVC.ShowBack(false);
			GlobalValues.mainVC.ShowNuovoImpianto();

		}



	}




}
