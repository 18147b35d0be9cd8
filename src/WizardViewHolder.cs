using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    /// <summary>
    /// Holds the views of one wizard row, looked up once per holder. Check is the identify button
    /// and ChkSelected is the selection box.
    /// </summary>
    public class WizardViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
        public TextView Num;
        public TextView Uid;
        public TextView Name;
        public TextView Mac;
        public TextView Mesh;
        public CheckBox ChkSelected;
        public Button Check;

        public WizardViewHolder(View itemView) : base(itemView)
        {
            Num = itemView.FindViewById<TextView>(Resource.Id.txtNum);
            Uid = itemView.FindViewById<TextView>(Resource.Id.txtUid);
            Name = itemView.FindViewById<TextView>(Resource.Id.txtName);
            Mac = itemView.FindViewById<TextView>(Resource.Id.txtMac);
            Mesh = itemView.FindViewById<TextView>(Resource.Id.txtMesh);
            ChkSelected = itemView.FindViewById<CheckBox>(Resource.Id.chkSelected);
            Check = itemView.FindViewById<Button>(Resource.Id.btnIdentify);
        }
    }
}
