/*
 * Lists the notifications held in GlobalValues.RemNotifications and lets the user clear them.
 * setSource builds a fresh adapter from that shared list each time it is called, both at creation
 * and after a reset. The reset button empties the local list, asks the server to delete its
 * notifications, shows the now-empty list and refreshes the main activity's badge.
 */
using System.Collections.Generic;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;

using LantaTec;
using AndroidX.RecyclerView.Widget;

namespace LantaTec
{
    public class NotificationsFragment : AndroidX.Fragment.App.Fragment
    {
        private RecyclerView table;
        private LinearLayoutManager mLayoutManager;
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

        }

        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(false);
            GlobalValues.mainVC.ShowNuovoImpianto();
        }


        public override Android.Views.View OnCreateView(Android.Views.LayoutInflater inflater, Android.Views.ViewGroup container, Android.OS.Bundle savedInstanceState)
        {
            var rootView = inflater.Inflate(Resource.Layout.fragment_elencoallarmi, container, false);

            //set handle to input
            table = rootView.FindViewById<RecyclerView>(Resource.Id.recyclerView);
			table.AddItemDecoration(new DividerItemDecoration(Activity, DividerItemDecoration.Vertical));

            Button btnReset = rootView.FindViewById<Button>(Resource.Id.btnReset);
            mLayoutManager = new LinearLayoutManager(Activity);

            btnReset.Click += (sender, e) =>
            {
                // The local list is replaced before setSource, so the table rebuilt below shows no
                // entries.
                GlobalValues.RemNotifications = new List<remoteNotification>();
                GlobalValues.mainVC.showLoadingOverlay(true);
                ConnectionSupport.DeleteRemoteNotifications();
                setSource();


                GlobalValues.mainVC.showLoadingOverlay(false);
                // The badge is refreshed last, after the shared list has been emptied.
                GlobalValues.mainVC.setNotificationsBadge();
            };


            setSource();

            return rootView;

        }

        /// <summary>
        /// A null list leaves the table as it is, and a detached fragment (Activity null) also
        /// stops here. The new adapter is observed and attached on the UI thread, together with the
        /// layout manager.
        /// </summary>
        public void setSource()
        {
            NotificationsAdapter adapter;

            if (GlobalValues.RemNotifications != null)
            {

                adapter = new NotificationsAdapter(GlobalValues.RemNotifications);

                if (Activity == null)
                    return;

                Activity.RunOnUiThread(() =>
                {
                    adapter.RegisterAdapterDataObserver(new MyDataSetObserver());

                    table.SetAdapter(adapter);
                    table.SetLayoutManager(mLayoutManager);

                });



            }


        }
    }
}
