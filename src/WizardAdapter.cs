/*
 * Lists discovered IoT devices in a setup wizard, one numbered row each with uid, name, MAC, mesh
 * value and a selection checkbox. Each row control has a handler that finds its device through the
 * position stored in the control's Tag. The identify button reports the MAC to the listener and
 * stays disabled for four seconds, the name opens a rename dialog, and the checkbox flips the
 * device's Selected flag and reports its MAC. notify swaps the list and stores the activity that
 * OpenDialog later uses to build its dialog.
 */
using System;
using System.Collections;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Content;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AVEbusSharp;
using LantaTec.ServiceClasses;
using _Microsoft.Android.Resource.Designer;
using AndroidX.RecyclerView.Widget;
using lantatec_ios.ServiceClasses;

namespace LantaTec
{
    public class WizardAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter
    {
        /// <summary>
        /// Holds IoTDevice objects, cast back at each access.
        /// </summary>
        public ArrayList devices;
        /// <summary>
        /// Assigned only by notify, and needed by OpenDialog to create the editor and the dialog.
        /// </summary>
        public Android.App.Activity activity;
        public iOnIdentifyIOTItemListener listener;
        public WizardAdapter(ArrayList items, iOnIdentifyIOTItemListener _listener)
        {
            devices = items;
            listener = _listener;
        }
        /// <summary>
        /// Replaces the list, keeps the activity for dialogs and redraws every row.
        /// </summary>
        public void notify(Android.App.Activity act, ArrayList items)
        {
            devices = items;
            activity = act;
            NotifyDataSetChanged();
        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.wizard, parent, false);
            return new WizardViewHolder(itemView);
        }

        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            IoTDevice? item = (IoTDevice)devices[position];
            WizardViewHolder viewHolder = holder as WizardViewHolder;
            viewHolder.ItemView.Tag = position;
            viewHolder.Uid.Text = "Uid:" + item.Uid;
            viewHolder.Name.Text = item.Name;
            int rowNumber = (position + 1);
            // Numbers are padded to two digits, so position 0 shows "01", position 9 shows "10"
            // and position 99 shows "100".
            viewHolder.Num.Text = ((rowNumber<=9)?"0"+ rowNumber:""+ rowNumber);
            viewHolder.Name.Tag = position;
            // The HasOnClickListeners check stops a recycled holder from gaining a second handler.
            // The Tag set above is enough to retarget the existing one.
            if (!viewHolder.Name.HasOnClickListeners)
            {
                viewHolder.Name.Click += EditDialogName;
            }
            viewHolder.Check.Tag = position;
            if (!viewHolder.Check.HasOnClickListeners)
            {
                viewHolder.Check.Click += IdentifyDevice;
            }
            // The Paint only carries the underline flag. Assigning it replaces the name's other
            // paint flags, so the name is drawn with just an underline.
            Paint paint = new Paint();
            paint.Color = Color.Black;
            paint.Flags = PaintFlags.UnderlineText;
            viewHolder.Name.PaintFlags = paint.Flags;
            viewHolder.Mac.Text = "Mac:" + item.Mac;
            viewHolder.Mesh.Text = item.Mesh;
            viewHolder.ChkSelected.Checked = item.Selected;
            viewHolder.ChkSelected.Tag = position;
            if (!viewHolder.ChkSelected.HasOnClickListeners)
            {
                viewHolder.ChkSelected.Click += ChkSelectedDevice;
            }
            // The checkbox is usable and visible only when Mesh is "N". Otherwise it is hidden but
            // keeps its space.
            viewHolder.ChkSelected.Enabled = item.Mesh == "N";
            viewHolder.ChkSelected.Visibility = item.Mesh == "N" ? ViewStates.Visible : ViewStates.Invisible;
        }

        public override int ItemCount => devices.Count;

        private void IdentifyDevice(object s, EventArgs e)
        {
            Button btn = (Button)s;
            int pos = int.Parse(btn.Tag.ToString());
            listener.onIdentifyDevice(((IoTDevice?)devices[pos]).Mac);
            btn.SetBackgroundResource(Resource.Drawable.bg_passwordshow);
            btn.Enabled = false;
            // A background task waits 4000 ms, then restores the button's background and enabled
            // state on the UI thread through the main activity.
            Task.Factory.StartNew(() =>
            {
                Thread.Sleep(4000);
                GlobalValues.mainVC.RunOnUiThread(() =>
                {
                    btn.SetBackgroundResource(Resource.Drawable.bg_identify_device);
                    btn.Enabled = true;
                });
            });
            return;
        }
        private void EditDialogName(object s, EventArgs e)
        {
            Button btn = (Button)s;
            int pos = int.Parse(btn.Tag.ToString());
            OpenDialog(((IoTDevice?)devices[pos]));
        }
        /// <summary>
        /// The sender is the row's CheckBox, which is a Button subclass, so the cast holds. The
        /// click has already changed the box itself, and the device's Selected flag is flipped to
        /// match.
        /// </summary>
        private void ChkSelectedDevice(object s, EventArgs e)
        {
            Button btn = (Button)s;
            int pos = int.Parse(btn.Tag.ToString());
            ((IoTDevice?)devices[pos]).Selected = !((IoTDevice?)devices[pos]).Selected;
            listener.onSelectedDevice(((IoTDevice?)devices[pos]).Mac);
        }
        /// <summary>
        /// Builds a rename dialog whose editor starts with the current name. The text colour is
        /// parsed from the theme's subtextcolor attribute string. The negative button adds no
        /// action of its own.
        /// </summary>
        public void OpenDialog(IoTDevice item)
        {
            var customColor = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.subtextcolor);

            EditText nameEdit = new EditText(activity);
            nameEdit.SetText(item.Name, TextView.BufferType.Editable);

            nameEdit.SetTextColor(Color.ParseColor(customColor.String.ToString()));
            nameEdit.SetHintTextColor(Color.ParseColor(customColor.String.ToString()));
            // populate the Dialog
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(activity, Resource.Style.MyTransparentBackground);
            alert.SetTitle(GlobalValues.mainVC.Resources.GetString(Resource.String.dataeora));
            alert.SetView(nameEdit);
            alert.SetPositiveButton(activity.Resources.GetString(Resource.String.yestext), (senderAlert, args) =>
            {
                string newName = nameEdit.Text.Trim();
                // Allowed characters are letters or digits (as char.IsLetterOrDigit sees them),
                // space, underscore and hyphen. For example, "ab#1" is refused.
                var validChars = newName.All(c => char.IsLetterOrDigit(c) || c==' ' || c=='_' || c=='-');
                // The length (1 to 14) and the characters are checked on the trimmed text. For
                // example, " ab-1 " is stored as "ab-1", and only spaces are refused.
                if (newName.Length <= 0 || newName.Length > 14 || validChars == false)
                {
                    ConnectionSupport.MakeToast(Resource.String.informazioninonvalidestring);
                    return;
                }
                // The name is changed on the shared device object, and the whole list is redrawn
                // to show it.
                item.Name = newName;
                NotifyDataSetChanged();
            });
            alert.SetNegativeButton(activity.Resources.GetString(Resource.String.notext), (senderAlert, args) =>
            {

            });
            alert.Show();
            // Focus is requested after Show, so the name field is the focused view in the open
            // dialog.
            nameEdit.RequestFocus();
        }
    }
}
