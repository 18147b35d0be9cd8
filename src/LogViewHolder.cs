/*
 * Holds the text view of one log row, found once when the holder is created so that binding only
 * has to set its text.
 */
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    public partial class LogViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
        public TextView Body;

        public LogViewHolder(View itemView) : base(itemView)
        {
            Body = itemView.FindViewById<TextView>(Resource.Id.txtbody);
        }
    }
}
