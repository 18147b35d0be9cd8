/*
 * Shows entries built as dictionaries with "nome", "immagine" and "id" keys, each drawn as a row
 * with a themed icon. The adapter is the click listener for every row and forwards a position to
 * the listener only when the entry is enabled. When not logged in, every entry except id "3" gets
 * the disabled panel background and ignores clicks.
 */
using System;
using System.Collections.Generic;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;
using _Microsoft.Android.Resource.Designer;
using AndroidX.RecyclerView.Widget;

namespace LantaTec
{
    public class NuovoImpiantoAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter,View.IOnClickListener
    {
        public List<Dictionary<string,string>> items;
        public iOnClickItemListener listener;
        public NuovoImpiantoAdapter(List<Dictionary<string,string>> data, iOnClickItemListener _listener)
        {
            items = data;
            listener = _listener;

        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.nuovoimpiantoitem, parent, false);
            return new NuovoImpiantoViewHolder(itemView);
        }
        NuovoImpiantoViewHolder? _lastBoundViewHolder;
        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var item = items[position];
            // The themed drawable name is looked up as a static field of Resource.Drawable by
            // reflection, so it must match an existing drawable field.
            int iconId = (int)typeof(Resource.Drawable).GetField(APPTheme.ImageThemed(item["immagine"])).GetValue(null);
            NuovoImpiantoViewHolder viewHolder = holder as NuovoImpiantoViewHolder;
            _lastBoundViewHolder = viewHolder;
            var view = viewHolder.ItemView;
            // The existing layout parameters are copied and given fixed pixel margins (top 40,
            // left and right 10) on every bind.
            LinearLayout.LayoutParams layoutParams = new LinearLayout.LayoutParams(viewHolder.ItemView.LayoutParameters);
            layoutParams.TopMargin = 40;
            layoutParams.LeftMargin = 10;
            layoutParams.RightMargin = 10;
            view.LayoutParameters = layoutParams;
            viewHolder.txtImpianto.Text = item["nome"];
            viewHolder.imgImpianto.SetImageResource(iconId);
            viewHolder.ItemView.SetOnClickListener(this);
            // OnClick reads this position back to find the entry.
            viewHolder.ItemView.Tag = position;
            // Recomputed on each bind, so a change in login state shows up once rows are rebound.
            if (IsItemDisabled(item["id"]))
            {
                var prop = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.panelselecteddisabled);
                viewHolder.PanelContainer.SetBackgroundResource(prop.ResourceId);
            }
            else
            {
                var prop = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.panelselected);
                viewHolder.PanelContainer.SetBackgroundResource(prop.ResourceId);

            }
        }
        /// <summary>
        /// The argument is the entry's id. For example, when logged out, "3" gives false (enabled)
        /// and "1" gives true, while when logged in every id gives false.
        /// </summary>
        public bool IsItemDisabled(string type)
        {
            return !GlobalValues.loggedIn && type != "3";
        }
        public override int ItemCount => items.Count;

        public void OnClick(View? v)
        {
            // The Tag is unboxed to the position, and a click on a disabled entry does nothing.
            var item = items[(int)v.Tag];
            if (!IsItemDisabled(item["id"]))
            {
                listener.OnClickItem((int)v.Tag);
            }
        }
    }
}
