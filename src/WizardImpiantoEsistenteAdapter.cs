/*
 * Lists deviceInfoIOT entries, each row showing the SSID and a summary of router presence, mesh ID
 * and IP address. The adapter handles both short and long clicks on every row and passes the row
 * position, read from the row's Tag, to the matching listener. notify replaces the list and
 * redraws it.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;
using Java.Lang;
using Java.Util;
using _Microsoft.Android.Resource.Designer;
using AndroidX.RecyclerView.Widget;

namespace LantaTec
{
    public class WizardImpiantoEsistenteAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter, View.IOnClickListener, View.IOnLongClickListener
    {
        public List<deviceInfoIOT> impianti;
        public iOnClickItemListener listener;
        public iOnLongClickItemListener listener_long;
        public WizardImpiantoEsistenteAdapter(List<deviceInfoIOT> items, iOnClickItemListener _listener, iOnLongClickItemListener _listener_long)
        {
            impianti = items;
            listener_long = _listener_long;
            listener = _listener;
        }
        public void notify(Android.App.Activity act, List<deviceInfoIOT> items)
        {
            impianti = items;
            NotifyDataSetChanged();
        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.wizard_impianto_esistente, parent, false);
            return new WizardImpiantoEsistenteViewHolder(itemView);
        }

        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var item = impianti[position];
            WizardImpiantoEsistenteViewHolder viewHolder = holder as WizardImpiantoEsistenteViewHolder;

            viewHolder.SSID.Text = item.Ssid;
            // For example, HasRouter true with MeshID 7 gives "Router SI - MeshID: 7 + IP: "
            // followed by the IP address.
            viewHolder.Info.Text = (item.HasRouter ? "Router SI" : "Router NO") + " - MeshID: " + item.MeshID + " + IP: " + item.IpAddress;
            // The same background drawable is set on every bind, so recycled rows all look alike.
            viewHolder.Cell.SetBackgroundDrawable(GlobalValues.mainVC.Resources.GetDrawable(Resource.Drawable.bg_list_impiantowizard));
            // Set onclick
            viewHolder.ItemView.SetOnClickListener(this);
            viewHolder.ItemView.SetOnLongClickListener(this);
            // Both OnClick and OnLongClick read this position back.
            viewHolder.ItemView.Tag = position;
        }

        public override int ItemCount => impianti.Count;

        public void OnClick(View? v)
        {
            listener.OnClickItem((int)v.Tag);
        }

        public bool OnLongClick(View? v)
        {
            listener_long.OnLongClickItem((int)v.Tag);
            // Returning true marks the long press as handled, so it does not also count as a short
            // click.
            return true;
        }
    }
}
