using System.Net.Sockets;
using AndroidX.RecyclerView.Widget;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
	public class NotificationsViewHolder : RecyclerView.ViewHolder
	{
		public TextView Date { get; private set; }
		public TextView Body { get; private set; }
		public ImageView ImgRead {get; private set;}

        /// <summary>
        /// Assigned by the adapter when it binds the row; the constructor leaves it null.
        /// </summary>
        public remoteNotification pst;
		public NotificationsViewHolder(View itemView) : base(itemView)
		{
			Body = itemView.FindViewById<TextView>(Resource.Id.body);
			Date = itemView.FindViewById<TextView>(Resource.Id.date);
			// The read icon uses the notifiche id.
			ImgRead = ItemView.FindViewById<ImageView>(Resource.Id.notifiche);
		}
	}
}
