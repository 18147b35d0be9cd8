/*
 * Hosts the app's bottom-navigation tabs and the shared header, loading overlay and notification
 * badge around them. OnCreate picks the runtime permission set for the Android version, starts a
 * Wi-Fi scan, creates the notification channel, wires the header buttons and opens the first tab.
 * Every tab change (bar selection, gotoMenu, OnMenuTabSelected) goes through LoadFragment, which
 * reuses fragment instances cached in GlobalValues, resets the header buttons and back stack and
 * swaps the fragment into maincontent. The activity publishes itself as GlobalValues.mainVC, and
 * its overlay and badge helpers post to the UI thread so other threads can call them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using AndroidX.Fragment.App;
using Google.Android.Material.BottomNavigation;
using Google.Android.Material.Navigation;
using LantaTec.Fragments;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    /// <summary>
    /// Exported = false means apps outside this one cannot start this activity by intent.
    /// </summary>
    [Activity(Label = "TabbedActivity", Exported = false)]
    public class TabbedActivity : FragmentActivity, NavigationBarView.IOnItemSelectedListener, AddressBookInterface
    {
        /// <summary>
        /// Chosen by SDK level in OnCreate; the same array is passed to RequestPermissions, so the
        /// result callback sees these entries in this order.
        /// </summary>
        private string[] PermissionsAll;
        /// <summary>
        /// Request code passed to RequestPermissions; OnRequestPermissionsResult only inspects
        /// grants when this code comes back.
        /// </summary>
        private readonly int PERMISSION_DETECT = 2;
        int RequestLocationId = 0;
        /// <summary>
        /// The tab fragment most recently chosen by LoadFragment; the header button handlers test
        /// its type before acting. It stays null until LoadFragment matches a tab id.
        /// </summary>
        AndroidX.Fragment.App.Fragment fragment;
        /// <summary>
        /// Public because gotoMenu reaches it through GlobalValues.mainVC to check a menu item.
        /// </summary>
        public BottomNavigationView bnav;
        ImageView semaphore;
        ImageButton back;
        Button btnOrdina, btnNuovoImpianto, btnSearchImpianto;
        /// <summary>
        /// loadingOverlay is toggled by showLoadingOverlay; loadingOverlay2 is only looked up here.
        /// </summary>
        public FrameLayout loadingOverlay, loadingOverlay2;
        private TextView loadingMessage;
        private ProgressBar progressHorizontal;
        private Button cancelButton;

        /// <summary>
        /// Badge view inflated into the notifications item of the bottom bar; setBadge sets its
        /// text and hides it when the count is zero.
        /// </summary>
        View notificationBadgeView;
        TextView notificationBadgeTextView;

        /// <summary>
        /// Last count passed in through hasItem.
        /// </summary>
        public int numberOfItems;
        private RelativeLayout navBar;
        private LinearLayout main;
        private RelativeLayout splash;
        /// <summary>
        /// reset is consumed once in OnResume to jump to the navigation_logout tab; reorder is
        /// flipped by btnOrdina and passed to EnableOrder.
        /// </summary>
        public bool reset, reorder;
        /// <summary>
        /// Channel id used for the notification channel created in OnCreate on API 26 and above.
        /// </summary>
        public const string NOTIFICATION_CHANNEL = "it.ave.solbelio";

        protected override void OnCreate(Bundle savedInstanceState)
        {
            APPTheme.Load(this);

            base.OnCreate(savedInstanceState);

            // From API 33 (Android 13) notifications need POST_NOTIFICATIONS and media access uses
            // the per-type image and video permissions; older versions ask for the storage
            // permissions instead.
            if ((int)Build.VERSION.SdkInt >= 33)
            {
                PermissionsAll = new string[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation, Android.Manifest.Permission.PostNotifications, Android.Manifest.Permission.ReadMediaImages, Android.Manifest.Permission.ReadMediaVideo };
            }
            else
            {
                PermissionsAll = new string[] { Android.Manifest.Permission.AccessCoarseLocation, Android.Manifest.Permission.AccessFineLocation, Android.Manifest.Permission.WriteExternalStorage, Android.Manifest.Permission.ReadExternalStorage };
            }

            // KeepScreenOn stops the display from sleeping while this window is in front.
            Window.SetFlags(WindowManagerFlags.KeepScreenOn, WindowManagerFlags.KeepScreenOn); // cartello impostato sempre acceso

            // Created before the permission branch because both startup branches and
            // OnRequestPermissionsResult call GetWifiNetworks on it.
            wifi = new NetworkLocation.Utility.Wifi(this);

            bool force_restart = false;
            // The "restarted" extra is set by restartActivity; a restarted instance skips the
            // channel setup below.
            if (Intent.GetIntExtra("restarted", 0) != 0)
            {
                force_restart = true;
            }
            else if ((int)Build.VERSION.SdkInt >= 26)
            {
                // On API 26+ notifications must belong to a channel; creating a channel whose id
                // already exists does not add a second one.
                string notification_channel_name = "SolbeLio";
                var channelNotificationImportance = NotificationImportance.High;
                NotificationChannel notificationChannel = new NotificationChannel(NOTIFICATION_CHANNEL, notification_channel_name, channelNotificationImportance);

                notificationChannel.EnableVibration(true);
                notificationChannel.LockscreenVisibility = NotificationVisibility.Public;

                NotificationManager notificationManager = (NotificationManager)GetSystemService(Context.NotificationService);
                notificationManager.CreateNotificationChannel(notificationChannel);

                Notification.Builder notificationBuilder = new Notification.Builder(ApplicationContext, notification_channel_name).SetContentTitle("SolbeLio").SetContentText("test");
                notificationBuilder.SetChannelId(notification_channel_name);
            }

            // Until a permission result has been recorded, the whole set is requested whenever any
            // one of it is missing; with none missing the scan starts and the result is recorded
            // at once. Once recorded, startup never asks again and goes straight to the Wi-Fi scan.
            if (!checkPermissionFirstTime())
            {
                bool allGranted = true;
                foreach (string permission in PermissionsAll)
                {
                    if (ContextCompat.CheckSelfPermission(this, permission) != Android.Content.PM.Permission.Granted)
                    {
                        allGranted = false;
                    }
                }
                if (!allGranted)
                {
                    ActivityCompat.RequestPermissions(this, PermissionsAll, PERMISSION_DETECT);
                }
                else
                {
                    wifi.GetWifiNetworks();
                    setPermissionFirstTime();
                }
            }
            else
            {
                //The user has already seen the permission dialog and response has been sent.  Time to move on
                wifi.GetWifiNetworks();
            }

            // primo schermo (carica splash)
            GlobalValues.displayWidth = Resources.DisplayMetrics.WidthPixels / Resources.DisplayMetrics.Density;

            SetContentView(Resource.Layout.screen_menu_user);

            main = FindViewById<LinearLayout>(Resource.Id.main);
            splash = FindViewById<RelativeLayout>(Resource.Id.splash);

            // With the flag cleared here, the else branch runs and main is shown immediately; the
            // two-second splash path only runs when the flag is true.
            GlobalValues.showSplash = false;
            if (GlobalValues.showSplash)
            {
                GlobalValues.showSplash = false;
                main.Visibility = ViewStates.Gone;
                splash.Visibility = ViewStates.Visible;
                Task.Factory.StartNew(() =>
                {
                    System.Threading.Thread.Sleep(2000);
                    RunOnUiThread(() =>
                    {
                        main.Visibility = ViewStates.Visible;
                        splash.Visibility = ViewStates.Gone;
                    });
                });
            }
            else
            {
                main.Visibility = ViewStates.Visible;
                splash.Visibility = ViewStates.Gone;
            }
            navBar = FindViewById<RelativeLayout>(Resource.Id.nav_bar);
            semaphore = FindViewById<ImageView>(Resource.Id.imageSemaphore);
            back = FindViewById<ImageButton>(Resource.Id.btnBack);
            // Hidden at start; ShowBack later swaps it with the semaphore icon.
            back.Visibility = ViewStates.Gone;


            // Routed through OnBackPressed so the wizard-step and confirmation-screen handling
            // there also applies to this button.
            back.Click += (sender, e) =>
            {

                OnBackPressed();

            };
            btnOrdina = FindViewById<Button>(Resource.Id.btnOrdina);
            btnOrdina.Visibility = ViewStates.Gone;
            // Toggles reorder mode on the address book. The label shows what the next tap does:
            // "Salva" while reordering is on, "Ordina" once it is off again.
            btnOrdina.Click += (sender, e) =>
            {
                if (fragment is AddressBookFragment)
                {
                    reorder = !reorder;
                    ((AddressBookFragment)fragment).EnableOrder(reorder);
                    if (reorder)
                        btnOrdina.Text = "Salva";
                    else
                        btnOrdina.Text = "Ordina";
                }
            };

            btnNuovoImpianto = FindViewById<Button>(Resource.Id.btnNuovoImpianto);
            btnNuovoImpianto.Visibility = ViewStates.Gone;
            // Only acts while the address book is the current tab fragment; otherwise the tap does
            // nothing.
            btnNuovoImpianto.Click += (sender, e) =>
            {
                if (fragment is AddressBookFragment)
                {
                    ((AddressBookFragment)fragment).NuovoImpianto();
                }
            };

            btnSearchImpianto = FindViewById<Button>(Resource.Id.btnSearchImpianto);
            btnSearchImpianto.Visibility = ViewStates.Gone;
            // Starts a device search only when the Wi-Fi tab fragment is current.
            btnSearchImpianto.Click += (sender, e) =>
            {
                if (fragment is WiFiFragment)
                {
                    ((WiFiFragment)fragment).SearchIOT();
                }
            };

            // carica overlay "loading"
            GlobalValues.mainVC = this;
            // The overlay parts found here are driven later by showLoadingOverlay and
            // SetOverlayText, possibly from worker threads.
            loadingOverlay = FindViewById<FrameLayout>(Resource.Id.loadingOverlay);
            loadingOverlay2 = FindViewById<FrameLayout>(Resource.Id.loadingOverlay2);
            loadingMessage = FindViewById<TextView>(Resource.Id.loadingMessage);
            progressHorizontal = FindViewById<ProgressBar>(Resource.Id.progressHorizontal);
            // A maximum of 100 lets SetOverlayText pass percentages straight through as progress
            // values.
            progressHorizontal.Max = 100;
            // Multiply tints the bar's progress drawable green.
            progressHorizontal.ProgressDrawable.SetColorFilter(Color.Green, PorterDuff.Mode.Multiply); ;
            ConnectionSupport.OpenFavourite();
            // Hidden at start; callers fetch it through GetCancelButton to show it and attach
            // their own handlers.
            cancelButton = FindViewById<Button>(Resource.Id.cancelButton);
            cancelButton.Visibility = ViewStates.Gone;

            bnav = FindViewById<BottomNavigationView>(Resource.Id.nav_view);
            // Bar selections call OnNavigationItemSelected, which loads the tab without forcing.
            bnav.SetOnItemSelectedListener(this);
            bnav.ItemIconTintList = null; // power or bug on c# android

            // colore barra di navigazione 
            TypedValue color = APPTheme.GetProperty(this, Resource.Attribute.navbarColor);
            // The theme attribute is read as a string and parsed, e.g. "#RRGGBB"; Color.ParseColor
            // throws if the text is not a colour it recognises.
            bnav.SetBackgroundColor(Color.ParseColor(color.String.ToString()));

            BottomNavigationItemView itemView = bnav.FindViewById<BottomNavigationItemView>(Resource.Id.navigation_notifications);
            // Inflated with attachToRoot false and then added explicitly, so the badge becomes a
            // child of the notifications item view.
            notificationBadgeView = LayoutInflater.From(this).Inflate(Resource.Layout.menu_item_badge, itemView, false);
            notificationBadgeTextView = notificationBadgeView.FindViewById<TextView>(Resource.Id.notificationsBadgeText);
            itemView.AddView(notificationBadgeView);

            // Logged-in users start on the navigation_logout tab (address book); others start on
            // the account tab.
            int item = Resource.Id.navigation_account;
            if (GlobalValues.loggedIn)
                item = Resource.Id.navigation_logout;
            else item = Resource.Id.navigation_account; ;

            // force is true so the first load happens even if the bar already reports this id as
            // selected; gotoMenu then checks the matching menu item, and its own non-forced
            // LoadFragment returns early if the bar already has that id selected.
            LoadFragment(item, true);
            gotoMenu(item);

            setLoggedinBadge();
        }

        /// <summary>
        /// Returning true tells the bar to show the item as selected.
        /// </summary>
        new public bool OnNavigationItemSelected(IMenuItem item)
        {
            LoadFragment(item.ItemId, false);
            return true;
        }

        protected override void OnPause()
        {
            base.OnPause();
        }

        protected override void OnStop()
        {
            base.OnStop();
        }

        protected bool checkPermissionFirstTime()
        {
            ISharedPreferences settings = Android.App.Application.Context.GetSharedPreferences("MyAppPermission", FileCreationMode.Private);
            // Returns false until setPermissionFirstTime has stored the flag.
            return settings.GetBoolean("IsRequestPermissionFirstTime", false);
        }

        protected void setPermissionFirstTime()
        {
            ISharedPreferences settings = Android.App.Application.Context.GetSharedPreferences("MyAppPermission", FileCreationMode.Private);
            ISharedPreferencesEditor editor = settings.Edit();
            editor.PutBoolean("IsRequestPermissionFirstTime", true);
            // Commit writes the preference synchronously before returning.
            editor.Commit();
        }

        public void setLoggedinBadge()
        {
            // Green icon when logged in, red otherwise; called at startup and by other code after
            // login state changes.
            if (GlobalValues.loggedIn)
                semaphore.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.halfdot_green_nero));
            else
                semaphore.SetImageDrawable(Resources.GetDrawable(Resource.Drawable.halfdot_red_nero));

        }

        public void showLoadingOverlay(bool show)
        {
            // Posted to the UI thread so background work can show or hide the overlay.
            RunOnUiThread(() => loadingOverlay.Visibility = show ? ViewStates.Visible : ViewStates.Gone);
        }
        public void SetOverlayText(string text, int percentage)
        {
            RunOnUiThread(() =>
            {
                loadingMessage.Text = text;
                // A negative percentage hides the bar and resets it: SetOverlayText("x", 40) shows
                // the bar at 40 of 100, while -1 shows only the message.
                if (percentage >= 0)
                {
                    progressHorizontal.Visibility = ViewStates.Visible;
                    progressHorizontal.Progress = percentage;
                }
                else
                {
                    progressHorizontal.Visibility = ViewStates.Gone;
                    progressHorizontal.Progress = 0;
                }
            });
        }

        public Button GetCancelButton() { return cancelButton; }

        /// <summary>
        /// Starts a fresh instance carrying restarted=1 and finishes this one; the new OnCreate
        /// skips channel creation because of that extra.
        /// </summary>
        public void restartActivity()
        {
            Intent intent = new Intent(this, typeof(TabbedActivity));
            intent.PutExtra("restarted", 1);
            StartActivity(intent);
            Finish();//dile che siamo finiti
        }

        /// <summary>
        /// Pairs permissions[i] with grantResults[i]; any denial shows a toast. The Wi-Fi scan runs
        /// and the flag is stored whether or not everything was granted, so later startups go
        /// straight to the scan. For other request codes, or empty arrays, no toast is shown.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Android.Content.PM.Permission[] grantResults)
        {
            bool permessoOK = true;
            if (requestCode == PERMISSION_DETECT)
            {
                int i = 0;
                foreach (string permission in permissions)
                {
                    if (grantResults[i] == Android.Content.PM.Permission.Granted)
                    {
                        Console.WriteLine("permission granted");//permission response
                    }
                    else
                    {
                        permessoOK = false;
                    }
                    i++;
                }
            }
            if (!permessoOK)
                ErrorePermessi();

            wifi.GetWifiNetworks();
            setPermissionFirstTime();
            base.OnRequestPermissionsResult(requestCode, permissions, grantResults);
        }

        private void ErrorePermessi()
        {
            // Toast posted to the UI thread because this callback may arrive outside it.
            RunOnUiThread(() => { ConnectionSupport.MakeToast(Resource.String.random_string); });
        }


        protected override  void OnResume()
        {
            base.OnResume();
            // reset is cleared before navigating so the jump happens only once per request.
            if (reset)
            {
                reset = false;
                gotoMenu(Resource.Id.navigation_logout);
            }
            // Refreshes the address book data if it is the current fragment, then recounts unread
            // notifications for the badge.
            updateCurrentFragment();

            setNotificationsBadge();
        }

        public void setNotificationsBadge()
        {
            if (GlobalValues.RemNotifications != null && GlobalValues.RemNotifications.Count > 0)
            {
                // Unread means Letto is anything other than "1": five notifications with two
                // marked "1" give a badge of 3. A null or empty list gives 0, which hides the
                // badge.
                int unread = GlobalValues.RemNotifications.Count(x => x.Letto != "1");
                if (unread == 0)
                    setBadge(3, 0);
                else setBadge(3, unread);
            }
            else
                setBadge(3, 0);
        }

        public void setBadge(int index, int value)
        {
            this.RunOnUiThread(() =>
            {
                // Only index 3, the notifications badge, is handled; any other index changes
                // nothing.
                if (index == 3)
                {
                    notificationBadgeTextView.Text = value.ToString();
                    notificationBadgeView.Visibility = value > 0 ? ViewStates.Visible : ViewStates.Gone;
                }
            });
        }

        /// <summary>
        /// Interface callback from the address book; loads the tab without forcing, so it returns
        /// early if that tab is already selected.
        /// </summary>
        new public void OnMenuTabSelected(int menuItemId)
        {
            LoadFragment(menuItemId, false);
        }


        new public void OnMenuTabReSelected(int menuItemId)
        {
        }
        new public void updateCurrentFragment()
        {
        // Passes null to updateTableSource; other fragment types are left untouched.
        if(fragment is AddressBookFragment)
            ((AddressBookFragment)fragment).updateTableSource(null);
            
        }

        new public void LoadFragment(int id, bool force)
        {
            // Returns early when the bar already shows this id and the load is not forced.
            if (bnav.SelectedItemId == id && !force)
                return;

            // Remembers the outgoing fragment; after the first real load this triggers the refresh
            // at the end.
            AndroidX.Fragment.App.Fragment old = fragment;
            // controllo se read notifications ( uscita da notifiche )
            if (fragment is NotificationsFragment && id != Resource.Id.navigation_notifications && GlobalValues.RemNotifications != null)
            {
                foreach (var notifica in GlobalValues.RemNotifications.Where(x => x.Letto == "0"))
                {
                    notifica.Letto = "1";
                }
                ConnectionSupport.SetNotificationsRead();
                GlobalValues.getNotifications();
            }

            // All header buttons and the back arrow are reset and pushed sub-screens popped before
            // the new tab sets only the buttons it uses.
            btnOrdina.Visibility = ViewStates.Gone;
            btnNuovoImpianto.Visibility= ViewStates.Gone;
            btnSearchImpianto.Visibility= ViewStates.Gone;
            ShowBack(false);
            ClearBackStack();

            switch (id)
            {
                case Resource.Id.navigation_logout:
                    // Each tab's fragment is created once and cached in GlobalValues, so switching
                    // back reuses the same instance and its state.
                    if (GlobalValues.addressBookFragment == null) GlobalValues.addressBookFragment = new AddressBookFragment();
                    fragment = GlobalValues.addressBookFragment;
                    // Re-registers this activity as the address book callback each time, since the
                    // cached fragment can outlive a restarted activity.
                    GlobalValues.addressBookFragment.setAddressBookCallback(this);
                    VisibilityBtnOrdina();
                    btnNuovoImpianto.Visibility = ViewStates.Visible;
                    break;
                case Resource.Id.navigation_notifications:
                    if (GlobalValues.notificationsFragment == null) GlobalValues.notificationsFragment = new NotificationsFragment();
                    fragment = GlobalValues.notificationsFragment;
                    break;
                case Resource.Id.navigation_wifi:
                    if (GlobalValues.wififragment == null) GlobalValues.wififragment = new WiFiFragment();
                    fragment = GlobalValues.wififragment;
                    btnSearchImpianto.Visibility= ViewStates.Visible;
                    break;
                case Resource.Id.navigation_account:
                    if (GlobalValues.accountfragment == null) GlobalValues.accountfragment = new AccountFragment();
                    fragment = GlobalValues.accountfragment;
                    break;
                case Resource.Id.navigation_settings:

                    if (GlobalValues.settingsFragment == null) GlobalValues.settingsFragment = new SettingsFragment();
                    fragment = GlobalValues.settingsFragment;
                    break;
                default:
                    break;
            }
            // An unknown id leaves the previous fragment in place; it stays null only if no tab
            // has ever matched.
            if (fragment == null)
                return;
       
            // Replace swaps whatever occupies maincontent; Commit schedules the transaction rather
            // than running it at once.
            SupportFragmentManager
                .BeginTransaction()
                .Replace(Resource.Id.maincontent, fragment)
                .SetTransition(AndroidX.Fragment.App.FragmentTransaction.TransitFragmentFade)
                .Commit();
            // Skipped on the very first load, when no fragment was shown before.
            if (old != null)
                updateCurrentFragment();

        }
        new public void gotoMenu(int resourceID)
        {
            LoadFragment(resourceID, false);
            // Checks the matching bar item so a programmatic tab change also moves the highlight;
            // it uses GlobalValues.mainVC, so that must point to this activity.
            GlobalValues.mainVC.bnav.Menu.FindItem(resourceID).SetChecked(true);
        }

        /// <summary>
        /// Stores the item count, then recomputes the reorder button's visibility.
        /// </summary>
        public void hasItem(int numberOfItems)
        {
            this.numberOfItems = numberOfItems;
            VisibilityBtnOrdina();
        }
        new public void VisibilityBtnOrdina()
        {
            // Hides the reorder button whatever numberOfItems holds.
            btnOrdina.Visibility = ViewStates.Gone;
            }
        new public void ShowBack(bool show)
        {
            // The back arrow and the semaphore icon share one slot: showing one hides the other.
            if (show)
            {
                semaphore.Visibility = ViewStates.Gone;
                back.Visibility = ViewStates.Visible;
            }
            else
            {
                semaphore.Visibility = ViewStates.Visible;
                back.Visibility = ViewStates.Gone;
            }
        }


        new public void ShowNuovoImpianto()
        {
            // Derives the header buttons from the fragment actually sitting in maincontent rather
            // than from the fragment field.
            btnNuovoImpianto.Visibility = ViewStates.Gone;
            btnSearchImpianto.Visibility = ViewStates.Gone;
            AndroidX.Fragment.App.Fragment visible = getVisibleFragment();
            if (visible is AddressBookFragment)
                btnNuovoImpianto.Visibility = ViewStates.Visible;
            if (visible is WiFiFragment)
                btnSearchImpianto.Visibility= ViewStates.Visible;
        }

        new public void ClearBackStack()
        {
            // The count is read once before the loop; each PopBackStack call queues one pop, so
            // every entry present now is removed.
            var count = SupportFragmentManager.BackStackEntryCount;
            for (int i = 0; i < count; ++i)
                SupportFragmentManager.PopBackStack();
        }
        public override void OnBackPressed()
        {
            // Looks first in content_frame, then fragment_container, then maincontent, and uses
            // the first fragment found to decide what back does.
            AndroidX.Fragment.App.Fragment frag = SupportFragmentManager.FindFragmentById(Resource.Id.content_frame) ?? SupportFragmentManager.FindFragmentById(Resource.Id.fragment_container) ?? getVisibleFragment();

            // A wizard goes back one step per press and only closes once canClose is true.
            if (frag is WizardIOT)
            {
                WizardIOT wiz = (WizardIOT)frag;
                if (wiz.canClose)
                {
                    base.OnBackPressed();
                }
                else
                    wiz.GotoPrevStep();
            }
            else if(frag is WizardRouterIOT)
            {
                WizardRouterIOT wiz = (WizardRouterIOT)frag;
                if (wiz.canClose)
                {
                    base.OnBackPressed();
                }
                else
                    wiz.GotoPrevStep();
            }
            else if(frag is NuovoImpiantoConfermaFragment)
            {
                // From a confirmation screen the whole back stack is cleared instead of popping
                // one entry, so back returns to the tab's root screen.
                ClearBackStack();
            }
            else if (frag is AccountNuovoConfermaFragment)
            {
                ClearBackStack();
            }
            else
                base.OnBackPressed();
        }
        private AndroidX.Fragment.App.Fragment getVisibleFragment()
        {
            return SupportFragmentManager.FindFragmentById(Resource.Id.maincontent);
        }
        /// <summary>
        /// Hides the soft keyboard for the focused view; does nothing when no view has focus.
        /// </summary>
        public void DismissKeyboard()
        {
            View view = CurrentFocus;
            if (view != null)
            {
                InputMethodManager inputManager = (InputMethodManager)GetSystemService(Context.InputMethodService);
                inputManager.HideSoftInputFromWindow(view.WindowToken, HideSoftInputFlags.None);
            }
        }

        /// <summary>
        /// Created in OnCreate and used for Wi-Fi scans at startup and after the permission result.
        /// </summary>
        private NetworkLocation.Utility.Wifi wifi = null;
    }
}
