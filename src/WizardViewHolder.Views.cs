/*
 * Holds the text views, check box, container and buttons of one wizard device row, found once by
 * ID when the holder is created so binding code can reuse them.
 */
using AndroidX.RecyclerView.Widget;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
	public partial class WizardViewHolder : RecyclerView.ViewHolder
	{
		public TextView Uid {get;private set;}
		public TextView Mac {get; private set;}
		public TextView Num {get;private set;}
		public TextView Mesh {get;private set;}
		public CheckBox ChkSelected {get;private set;}
		public LinearLayout Cell {get;private set;}

        public Button Name { get; private set; }
		public Button Check { get; private set; }

		public WizardViewHolder(View itemView) : base(itemView)
		{
			// FindViewById returns null for an ID the layout lacks, leaving that property null;
			// itemView and ItemView are the same view.
			Uid = itemView.FindViewById<TextView>(Resource.Id.txtUID);
			Mac = itemView.FindViewById<TextView>(Resource.Id.txtMac);
			Mesh = ItemView.FindViewById<TextView>(Resource.Id.txtMesh);
			Num = ItemView.FindViewById<TextView>(Resource.Id.txtNum);
            ChkSelected = ItemView.FindViewById<CheckBox>(Resource.Id.chkSelected);
			Cell = ItemView.FindViewById<LinearLayout>(Resource.Id.list_item_container_wz);

			Name = ItemView.FindViewById<Button>(Resource.Id.imageName);
			Check= ItemView.FindViewById<Button>(Resource.Id.imgCheck);
		}
	}	
}
