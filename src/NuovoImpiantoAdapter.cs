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
    /// <summary>
    /// Lists the system types that can be chosen. Each dictionary needs the keys "immagine", "nome"
    /// and "id". The adapter itself handles row clicks and passes on the position.
    /// </summary>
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
            AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder viewHolder = new NuovoImpiantoViewHolder(itemView);
            return viewHolder;
        }
        NuovoImpiantoViewHolder? _reOrderViewHolder;
        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var potobj = items[position];
            // The themed image name must match a field of Resource.Drawable, because the icon id
            // is found by reflection.
            int iconId = (int)typeof(Resource.Drawable).GetField(APPTheme.ImageThemed(potobj["immagine"])).GetValue(null); ;
            NuovoImpiantoViewHolder potObject = holder as NuovoImpiantoViewHolder;
            _reOrderViewHolder = potObject;
            var view = potObject.ItemView;
            // Copies the existing layout params and sets the margins in pixels on every bind, so
            // recycled rows get the same spacing.
            LinearLayout.LayoutParams reflayout = new LinearLayout.LayoutParams(potObject.ItemView.LayoutParameters);
            reflayout.TopMargin = 40;
            reflayout.LeftMargin = 10;
            reflayout.RightMargin = 10;
            view.LayoutParameters = reflayout;
            potObject.txtImpianto.Text = potobj["nome"];
            potObject.imgImpianto.SetImageResource(iconId);
            potObject.ItemView.SetOnClickListener(this);
            // The position is stored here and read back in OnClick.
            potObject.ItemView.Tag = position;
            // Disabled rows still receive clicks; they only differ in background, and OnClick
            // drops their clicks.
            if (DisableItemd(potobj["id"]))
            {
                var prop = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.panelselecteddisabled);
                potObject.PanelContainer.SetBackgroundResource(prop.ResourceId);
            }
            else
            {
                var prop = APPTheme.GetProperty(GlobalValues.mainVC, Resource.Attribute.panelselected);
                potObject.PanelContainer.SetBackgroundResource(prop.ResourceId);

            }
        }
        public bool DisableItemd(string type)
        {
            // When logged out, only the entry with id "3" can be chosen.
            return !GlobalValues.loggedIn && type != "3";
        }
        public override int ItemCount => items.Count;

        public void OnClick(View? v)
        {
            // The Tag holds the position from the last bind, and the check is repeated here so a
            // disabled entry never reaches the listener.
            var potobj = items[(int)v.Tag];
            if (!DisableItemd(potobj["id"]))
            {
                listener.OnClickItem((int)v.Tag);
            }
        }
    }
}
