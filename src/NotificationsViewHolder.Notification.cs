using System.Net.Sockets;
using AndroidX.RecyclerView.Widget;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
	public partial class NotificationsViewHolder : RecyclerView.ViewHolder
	{
        /// <summary>
        /// The adapter does not assign it when it binds the row, and the constructor leaves it null.
        /// </summary>
        public remoteNotification notification;
	}
}
