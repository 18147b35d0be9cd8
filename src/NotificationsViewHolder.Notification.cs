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
        /// Assigned by the adapter when it binds the row; the constructor leaves it null.
        /// </summary>
        public remoteNotification notification;
	}
}
