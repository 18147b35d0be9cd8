/*
 * Application class that applies the stored theme at start-up and keeps CrossCurrentActivity
 * pointed at the foreground activity. It does this by registering itself as its own lifecycle
 * listener.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Plugin.CurrentActivity;

namespace LantaTec;

[Application(UsesCleartextTraffic = true)]
public class MainApplication : Application, Application.IActivityLifecycleCallbacks
{
    public MainApplication(IntPtr handle, JniHandleOwnership transfer)
        : base(handle, transfer)
    {
    }

    public override void OnCreate()
    {
        base.OnCreate();
        LantaTec.ServiceClasses.APPTheme.Set(LantaTec.ServiceClasses.APPTheme.Current());
        RegisterActivityLifecycleCallbacks(this);
    }

    public override void OnTerminate()
    {
        base.OnTerminate();
        UnregisterActivityLifecycleCallbacks(this);
    }

    public void OnActivityCreated(Activity activity, Bundle savedInstanceState)
    {
        CrossCurrentActivity.Current.Activity = activity;

        // This runs on every activity creation rather than once per process, so InitializeApp is
        // called again for each new activity.
        Firebase.FirebaseApp.InitializeApp(Android.App.Application.Context);

    }

    public void OnActivityDestroyed(Activity activity)
    {

    }

    public void OnActivityPaused(Activity activity)
    {
    }

    //Event Handler when an activity is resuming; the main tabbed screen triggers a sync
    public void OnActivityResumed(Activity activity)
    {
        // Compares against the Java class's simple name, so the check depends on that exact
        // string. Sync runs on the thread pool and is not awaited, so resuming is not delayed by
        // it.
        if (activity.Class.SimpleName == "TabbedActivity")
        {
            Task.Run(() =>
                    {
                        EmbeddedView.Sync();
                    }
                ).ConfigureAwait(false);
        }
        CrossCurrentActivity.Current.Activity = activity;
    }

    public void OnActivitySaveInstanceState(Activity activity, Bundle outState)
    {
    }

    public void OnActivityStarted(Activity activity)
    {
        CrossCurrentActivity.Current.Activity = activity;
    }

    public void OnActivityStopped(Activity activity)
    {
    }
}
