/*
 * Binds the expert, discard-webview, group-mode and debug switches to fields of GlobalValues, and
 * each change is written through GlobalValues.saveOptions. OnCreateView copies the stored values
 * into the switches before it attaches any CheckedChange handler, so those first assignments
 * neither save anything nor open a dialog. The group-mode row starts KeyValueSelectActivity, and
 * OnResume redraws the mode label from GlobalValues.groupMode when the fragment comes back.
 * Turning debug on asks for a password and a version number in a dialog. setDebugWebviewTitle both
 * stores that version and writes it into the label.
 */
using Android.OS;
using AndroidX.Fragment.App;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Views;
using Android.Content;
using Android.Widget;
using Android.App;
using LantaTec.ServiceClasses;
using Android.Util;
using AndroidX.AppCompat.Widget;


using Android.Text;


namespace LantaTec
{
    public class SettingsIOTOptionsFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Filled in OnCreateView. setGroupModeTitle writes to it, so that method only works once
        /// the view exists. The OnResume call meets this because a fragment's view is created
        /// before the fragment resumes.
        /// </summary>
        public TextView txt_group_mode;

        //---------------------------------------------------------------------------------------
        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
        }

        //-----------------------------------------------
        public override void OnResume()
        {
            base.OnResume();
            GlobalValues.mainVC.ShowBack(true);
            GlobalValues.mainVC.ShowNuovoImpianto();
            // Redraws the label from the current GlobalValues.groupMode, which covers coming back
            // from the activity started by the chooser row.
            setGroupModeTitle();
        }



        //-----------------------------------------------
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            View view = inflater.Inflate(Resource.Layout.setting_options, container, false);

            #region Button
            AndroidX.AppCompat.Widget.SwitchCompat expert = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.expert);
            AndroidX.AppCompat.Widget.SwitchCompat discard_webview = view.FindViewById<AndroidX.AppCompat.Widget.SwitchCompat>(Resource.Id.discard_webview);
            SwitchCompat debug = view.FindViewById<SwitchCompat>(Resource.Id.debug);
            SwitchCompat group_mode = view.FindViewById<SwitchCompat>(Resource.Id.group_mode);
            var GroupModeChoose = view.FindViewById<RelativeLayout>(Resource.Id.GroupModeChoose);
            txt_group_mode = view.FindViewById<TextView>(Resource.Id.txt_group_mode);
            setGroupModeTitle();
            var lbldebug = view.FindViewById<TextView>(Resource.Id.lbldebug);
            // Passes the stored version back through the setter, which also saves options again.
            // With a stored 12 the label ends in " v.012".
            setDebugWebviewTitle(lbldebug, GlobalValues.setWebviewVersion);
            #endregion

            // These assignments run before any handler is attached, so they neither save options
            // nor open the password dialog.
            debug.Checked = (GlobalValues.setWebviewVersion != 0);
            expert.Checked = GlobalValues.expertMode;
            group_mode.Checked = (GlobalValues.groupMode != 0);
            // The chooser row is visible only while group mode is on.
            GroupModeChoose.Visibility = group_mode.Checked ? ViewStates.Visible : ViewStates.Gone;
            discard_webview.Checked = GlobalValues.discardWebview;



            group_mode.CheckedChange += (sender, e) =>
            {
                GroupModeChoose.Visibility = group_mode.Checked ? ViewStates.Visible : ViewStates.Gone;
                // Turning the switch on stores mode 1, and turning it off stores 0, after which
                // setGroupModeTitle shows "-".
                GlobalValues.groupMode = group_mode.Checked ? 1 : 0;
                GlobalValues.saveOptions();
                setGroupModeTitle();
            };
            GroupModeChoose.Click += (sender, e) =>
            {
                Intent intent = new Intent(this.Activity, typeof(KeyValueSelectActivity));
                // This fragment reads no result back from the activity. The label is refreshed
                // only in OnResume.
                intent.PutExtra("type", 1);
                Activity.StartActivity(intent);
            };
            debug.CheckedChange += (sender, e) =>
            {
                // Setting debug.Checked from the dialog handlers raises this event again, and
                // returning when the switch already matches the stored version stops that echo.
                // Example: after a wrong password, Checked becomes false while the version is
                // still 0, so the handler returns instead of reopening the dialog.
                bool debugActive = GlobalValues.setWebviewVersion > 0;
                if (debugActive == debug.Checked)
                {
                    return;
                }
                // A version of 0 with the switch now on means the user is enabling debug, which
                // needs the password dialog. The else branch is the user switching debug off.
                if (GlobalValues.setWebviewVersion == 0)
                {
                    Android.App.AlertDialog.Builder builder = new Android.App.AlertDialog.Builder(GlobalValues.mainVC, Resource.Style.DialogStyle);
                    AlertDialog dialog = builder.Create();

                    // The dialog is not cancelable, so back presses and outside taps cannot close
                    // it, and one of the two buttons settles the switch.
                    dialog.SetCancelable(false);
                    dialog.SetTitle(Activity.GetString(Resource.String.debug));
                    dialog.SetMessage(Activity.GetString(Resource.String.Inserisci_la_password_per_oprire_il_menu_debug));
                    // The theme's EditTextColor attribute is parsed as a colour string and used
                    // for both the text and the hint of the two inputs.
                    TypedValue paletteEntry = APPTheme.GetProperty(base.Activity, Resource.Attribute.EditTextColor);
                    LinearLayout layout = new LinearLayout(this.Activity);
                    layout.Orientation = Orientation.Vertical;
                    // Set up the input
                    EditText input = new EditText(GlobalValues.mainVC);

                    input.InputType = InputTypes.ClassText | InputTypes.TextVariationPassword;
                    EditText versionInput = new EditText(GlobalValues.mainVC);

                    // ClassPhone brings up a phone keypad, but the text is still checked with
                    // int.TryParse, so anything that does not parse as an int is rejected.
                    versionInput.InputType = InputTypes.ClassPhone;
                    input.SetHint(Resource.String.password);
                    versionInput.SetHint(Resource.String.debug_version);

                    input.SetTextColor(Android.Graphics.Color.ParseColor(paletteEntry.String.ToString()));
                    versionInput.SetTextColor(Android.Graphics.Color.ParseColor(paletteEntry.String.ToString()));
                    input.SetHintTextColor(Android.Graphics.Color.ParseColor(paletteEntry.String.ToString()));
                    versionInput.SetHintTextColor(Android.Graphics.Color.ParseColor(paletteEntry.String.ToString()));

                    layout.AddView(input);
                    layout.AddView(versionInput);
                    // Built after AddView, so the inputs already carry layout params from the
                    // LinearLayout. Each copy gets side margins of 10 pixels.
                    var inputLayoutParams = new LinearLayout.LayoutParams(input.LayoutParameters);
                    inputLayoutParams.LeftMargin = 10;
                    inputLayoutParams.RightMargin = 10;
                    input.LayoutParameters = inputLayoutParams;

                    var versionLayoutParams = new LinearLayout.LayoutParams(input.LayoutParameters);
                    versionLayoutParams.LeftMargin = 10;
                    versionLayoutParams.RightMargin = 10;
                    versionInput.LayoutParameters = versionLayoutParams;

                    dialog.SetView(layout);
                    dialog.SetButton(Activity.GetString(Resource.String.ok), (se, ev) =>
                    {
                        // A wrong password, or a version that is not a number, resets both the
                        // switch and the stored version to 0.
                        if ((input.Text != "DEBUG_PASSWORD_PLACEHOLDER") || (!int.TryParse(versionInput.Text, out int version)))
                        {
                            // Unchecking here re-enters the CheckedChange handler, which returns
                            // at once because the version is still 0. setDebugWebviewTitle then
                            // stores 0.
                            debug.Checked = false;
                            setDebugWebviewTitle(lbldebug, 0);
                            ConnectionSupport.MakeToast(Resource.String.Impossibile_accedere_al_menu_debug);
                        }
                        else
                        {
                            debug.Checked = true;
                            setDebugWebviewTitle(lbldebug, version);
                            ConnectionSupport.MakeToast(Resource.String.Adesso_hai_accesso_al_debug);
                        }
                    });
                    dialog.SetButton2(Activity.GetString(Resource.String.abort), (se, ev) =>
                   {
                       // Abort turns the switch back off and stores version 0.
                       debug.Checked = false;
                       setDebugWebviewTitle(lbldebug, 0);
                   });

                    dialog.Show();
                }
                else
                {
                    // Switching off stores version 0, which removes the suffix from the label.
                    setDebugWebviewTitle(lbldebug, 0);
                    ConnectionSupport.MakeToast(Resource.String.Adesso_hai_accesso_al_debug);
                }
            };
            expert.CheckedChange += (sender, e) =>
            {
                GlobalValues.expertMode = expert.Checked;
                GlobalValues.saveOptions();
            };
            discard_webview.CheckedChange += (sender, e) =>
            {
                GlobalValues.discardWebview = discard_webview.Checked;
                GlobalValues.saveOptions();
            };
            return view;
        }
        //---------------------------------------------------------------------------------------
        public void setDebugWebviewTitle(TextView label, int version)
        {
            // The version is stored and saved before the label is built, so every call also
            // persists it.
            GlobalValues.setWebviewVersion = version;
            GlobalValues.saveOptions();
            label.Text = Activity.GetString(Resource.String.debug);
            if (GlobalValues.setWebviewVersion > 0)
            {
                // PadLeft widens to at least three digits without cutting anything: 5 gives "
                // v.005" and 1234 gives " v.1234". Zero or negative versions get no suffix.
                label.Text += " v." + GlobalValues.setWebviewVersion.ToString().PadLeft(3, '0');
            }
        }
        //---------------------------------------------------------------------------------------

        //---------------------------------------------------------------------------------------
        public void setGroupModeTitle()
        {
            // The "-" placeholder stays while group mode is off.
            txt_group_mode.Text = "-";
            if (GlobalValues.groupMode == 0)
            {
                return;
            }
            // Finds the entry whose key is the mode number as a string and treats its value as a
            // string resource id. First throws if no key matches, and int.Parse throws if the
            // value is not numeric, so every non-zero mode needs such an entry.
            KeyValuePair<string, string> entry = GlobalValues.supportedGroupModeIOT.First(x => x.Key == GlobalValues.groupMode.ToString());
            txt_group_mode.Text = GlobalValues.mainVC.Resources.GetString(int.Parse(entry.Value));
        }

        //---------------------------------------------------------------------------------------

    }
}
