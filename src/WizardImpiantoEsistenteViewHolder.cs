/*
 * Caches the SSID text, the info text and the ConstraintLayout container of one row. They are
 * found once by id when the holder is created, so the adapter's binding only sets text and
 * background on them.
 */
using Android.Graphics.Drawables;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.ConstraintLayout.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    public partial class WizardImpiantoEsistenteViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
        public TextView SSID;
        public TextView Info;
        public ConstraintLayout Cell;

        public WizardImpiantoEsistenteViewHolder(View itemView) : base(itemView)
        {
            SSID = itemView.FindViewById<TextView>(Resource.Id.txtSSID);
            Info = itemView.FindViewById<TextView>(Resource.Id.txtInfo);
            Cell = itemView.FindViewById<ConstraintLayout>(Resource.Id.cell_container);
        }
    }
}
