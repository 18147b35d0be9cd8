/*
 * Backs a single-choice settings list. The constructor uses the numeric type to pick which
 * key/value table to show and which key is currently chosen. GetView puts a check mark on the row
 * whose key equals curItem. Clicking a row reads its position from the row's Tag, writes that key
 * into the matching global or theme setting, moves curItem and redraws the list. For language and
 * app theme it then shows the waiting overlay and restarts the main activity, and after every
 * click it raises ItemSelected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;
using _Microsoft.Android.Resource.Designer;
using Android.OS;
using AndroidX.Fragment.App;
using Android.Util;
using Android.App;
namespace LantaTec
{
    public class KeyValueAdapter : BaseAdapter<KeyValuePair<string, string>>
    {
        /// <summary>
        /// Each key is the setting value that gets stored. For types 1, 5, 6 and 7 the value is a
        /// string resource id written as text, and GetView turns it into display text.
        /// </summary>
        public Dictionary<string, string>? items;
        public Context cont;
        public FrameLayout waiting;
        /// <summary>
        /// Key of the current choice. GetView compares it with each entry's key to show the check
        /// mark, and each click replaces it.
        /// </summary>
        public string? curItem;
        /// <summary>
        /// Selector from 0 to 7, fixed at construction. It decides the source table, the setting
        /// written on click and how row text is produced.
        /// </summary>
        public int type;
        public KeyValueAdapter(int type, Context context, FrameLayout waiting)
        {
            this.waiting = waiting;
            this.type = type;
            if (type == 0)
            {
                // lingua disponibili
                items = LanguageHelper.supportedLanguages;
                curItem = GlobalValues.selectedLanguage;
            }
            else
            if (type == 1)
            {
                // modalita di adduzione IOT
                items = GlobalValues.supportedGroupModeIOT;
                // groupMode is an int, so it is turned into a string here to be comparable with
                // the dictionary's string keys.
                curItem = GlobalValues.groupMode.ToString();
            }
            else
            if (type == 2)
            {
                // tema disponibili
                items = APPTheme.themeNames;
                // The check mark only appears if themeNames keys use the same text as
                // APPTheme.Current().ToString().
                curItem = APPTheme.Current().ToString();
            }
            else
            if (type == 3)
            {
                // tema ambient
                Dictionary<string, string> ambientNames = new Dictionary<string, string>();
                // Ambient names are resolved from resource ids into a new dictionary, so items
                // holds readable text for this type and GetView shows it unchanged.
                foreach (var item in APPTheme.themeAmbient)
                {
                    ambientNames[item.Key] = GlobalValues.mainVC.Resources.GetString(item.Value);
                }
                items = ambientNames;
                curItem = APPTheme.CurrentAmbient();
            }
            else
            if (type == 4)
            {
                // tema portrait
                Dictionary<string, string> portraitNames = new Dictionary<string, string>();
                foreach (var item in APPTheme.themePortrait)
                {
                    portraitNames[item.Key] = GlobalValues.mainVC.Resources.GetString(item.Value);
                }
                items = portraitNames;
                curItem = APPTheme.CurrentPortrait();

            }
            else
            if (type == 5)
            {
                // tipologia di termostato da usare tra standard, advanced
                items = GlobalValues.thermostatStyleOPTDomotica;
                // A missing setting becomes an empty string, so the comparison in GetView never
                // sees null.
                curItem = GlobalValues.optDom_THERMOSTATSTYLE ?? "";
            }
            else
            if (type == 6)
            {
                // formato dimensione delle tabelle in domotica tra small, medium, large
                items = GlobalValues.deviceSizeOPTDomotica;
                curItem = GlobalValues.optDom_DEVICESIZE ?? "";
            }
            else
            if (type == 7)
            {
                // tipologia di click sulle label di ogni entità tra tile, on/off
                items = GlobalValues.clickTypeOPTDomotica;
                curItem = GlobalValues.optDom_CLICKTYPE ?? "";
            }
            // Used to inflate rows and passed to LanguageHelper.changeLanguage on a language
            // click.
            cont = context;

        }

        /// <summary>
        /// ElementAt walks the dictionary in enumeration order on every call, so positions match
        /// its iteration order and lookup cost grows with the position.
        /// </summary>
        public override KeyValuePair<string, string> this[int position] => items.ElementAt(position);

        public override int Count => items.Count;

        public override long GetItemId(int position)
        {
            return position;
        }
        /// <summary>
        /// Rows are recycled through convertView. The click handler is attached only when a row is
        /// first inflated, so each row view gets exactly one handler.
        /// </summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View row = convertView;
            try
            {
                if (row == null)
                {
                    row = LayoutInflater.From(cont).Inflate(Resource.Layout.custom_checked_item, null, false);
                    row.Click += (sender, e) =>
                    {

                        // implementazione con click su layout
                        int pos = int.Parse(row.Tag.ToString()!);
                        // The entry is looked up again from the Tag position at click time, not
                        // from the position this row had when the handler was attached.
                        var item = items.ElementAt(pos);
                        string value = item.Key;


                        if (type == 0)
                        {
                            GlobalValues.selectedLanguage = value;
                            GlobalValues.saveOptions();
                            LanguageHelper.changeLanguage(value, cont);
                            curItem = value;
                            // The list is redrawn and the waiting overlay is made visible on the
                            // UI thread before restartActivity is called.
                            NotifyDataSetChanged();
                            // nasconde tivu
                            GlobalValues.mainVC.RunOnUiThread(() =>
                            {
                                waiting.Visibility = ViewStates.Visible;
                            });
                            // riavvia app
                            GlobalValues.mainVC.restartActivity();
                        }
                        else
                        if (type == 1)
                        {
                            // The key must be integer text, since int.Parse throws on anything
                            // else.
                            GlobalValues.groupMode = int.Parse(value);
                            curItem = value;
                            GlobalValues.saveOptions();
                            NotifyDataSetChanged();
                        }
                        else
                        if (type == 2)
                        {
                            // cambia temaa
                            int newTheme = int.Parse(value);
                            // The theme key must also be integer text, which is parsed here before
                            // APPTheme.Set.
                            APPTheme.Set(newTheme);
                            curItem = value;
                            NotifyDataSetChanged();
                            // nasconde tivu
                            GlobalValues.mainVC.RunOnUiThread(() =>
                            {
                                waiting.Visibility = ViewStates.Visible;
                            });
                            // riavvia app
                            GlobalValues.mainVC.restartActivity();

                        }
                        else
                        if (type == 3)
                        {
                            // cambia tema AMBIENT
                            APPTheme.SetAmbient(value);
                            // Ambient and portrait changes only update the theme and redraw; they
                            // do not restart the activity.
                            curItem = value;
                            NotifyDataSetChanged();
                        }
                        else
                        if (type == 4)
                        {
                            // cambia tema PORTRAIT
                            APPTheme.SetPortrait(value);
                            curItem = value;
                            NotifyDataSetChanged();
                        }
                        else
                        if (type == 5)
                        {
                            // cambia optdom thermostyle
                            GlobalValues.optDom_THERMOSTATSTYLE = value;
                            curItem = value;
                            // Types 5 to 7 each store the key in their own GlobalValues field and
                            // save options before redrawing.
                            GlobalValues.saveOptions();
                            NotifyDataSetChanged();
                        }
                        else
                        if (type == 6)
                        {
                            // cambia optdom devicesize
                            GlobalValues.optDom_DEVICESIZE = value;
                            curItem = value;
                            GlobalValues.saveOptions();
                            NotifyDataSetChanged();
                        }
                        else
                        if (type == 7)
                        {
                            // cambia optdom clicktype
                            GlobalValues.optDom_CLICKTYPE = value;
                            curItem = value;
                            GlobalValues.saveOptions();
                            NotifyDataSetChanged();
                        }
                        // Raised after the branch for the current type has run, whatever that type
                        // is.
                        if (ItemSelected != null)
                        {
                            ItemSelected(this, EventArgs.Empty);
                        }
                    };
                }
                TextView txtView = row.FindViewById<TextView>(Resource.Id.checktext);
                // Refreshed on every bind, so a recycled row's single handler always acts on the
                // position it currently shows.
                row.Tag = position;
                ImageView imgCheck = row.FindViewById<ImageView>(Resource.Id.imageCheck);
                txtView.Text = items.ElementAt(position).Value;
                // For example, if curItem is "1", only the entry with key "1" shows the check mark
                // and every other row hides it with Gone.
                imgCheck.Visibility = items.ElementAt(position).Key == curItem ? ViewStates.Visible : ViewStates.Gone;
                if (type == 1 || type == 5 || type == 6 || type == 7)
                {
                    // For these types the text set above is replaced. The value is parsed as a
                    // resource id and looked up through the main activity's Resources.
                    txtView.Text = GlobalValues.mainVC.Resources.GetString(int.Parse(items.ElementAt(position).Value));
                }

            }
            catch (Exception ex)
            {

            }
            return row;
        }
        /// <summary>
        /// Subscribers are notified after a click has applied the chosen setting.
        /// </summary>
        public event EventHandler? ItemSelected;
    }
}
