/*
 * Holds the views of one row in the new-installation list, looked up once when the holder is
 * created.
 */
using AndroidX.RecyclerView.Widget;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
	public partial class NuovoImpiantoViewHolder : RecyclerView.ViewHolder
	{
		public TextView txtImpianto { get; private set; }
		public ImageView imgImpianto { get; private set; }
		public RelativeLayout PanelContainer { get; private set; }
		public LinearLayout MasterLayout { get; private set; }
		/// <summary>
		/// A plain field that this class never sets; whoever binds the row assigns it.
		/// </summary>
		public int position;

		public NuovoImpiantoViewHolder(View itemView) : base(itemView)
		{
			// Each lookup returns null if the layout lacks that ID.
			txtImpianto = itemView.FindViewById<TextView>(Resource.Id.nomeimpianto);
			imgImpianto = ItemView.FindViewById<ImageView>(Resource.Id.impianto);
			MasterLayout = ItemView.FindViewById<LinearLayout>(Resource.Id.masterLayout);
			PanelContainer = ItemView.FindViewById<RelativeLayout>(Resource.Id.panelcontainer);
		}
	}
}
