using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.ConstraintLayout.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    /// <summary>
    /// Holds the views of one system-type row; PanelContainer takes the enabled or disabled
    /// background.
    /// </summary>
    public class NuovoImpiantoViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
        public TextView txtImpianto;
        public ImageView imgImpianto;
        public ConstraintLayout PanelContainer;

        public NuovoImpiantoViewHolder(View itemView) : base(itemView)
        {
            txtImpianto = itemView.FindViewById<TextView>(Resource.Id.txtimpiantotype);
            imgImpianto = itemView.FindViewById<ImageView>(Resource.Id.imgiconimpianto);
            PanelContainer = itemView.FindViewById<ConstraintLayout>(Resource.Id.bgtipoimpianto);
        }
    }
}
