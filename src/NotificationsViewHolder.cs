/*
 * Finds the body text, date text and read-marker image of one notification row, and starts with
 * the marker hidden until binding sets it.
 */
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
    public partial class NotificationsViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
        public TextView Body;
        public TextView Date;
        public ImageView ImgRead;

        public NotificationsViewHolder(View itemView) : base(itemView)
        {
            Body = itemView.FindViewById<TextView>(Resource.Id.txtBody);
            Date = itemView.FindViewById<TextView>(Resource.Id.txtDate);
            ImgRead = itemView.FindViewById<ImageView>(Resource.Id.imgRead);
            // Invisible keeps the marker's layout space, so rows keep the same layout whether or
            // not the marker is shown.
            ImgRead.Visibility = ViewStates.Invisible;
        }
    }
}
