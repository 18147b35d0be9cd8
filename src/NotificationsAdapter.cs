using System.Collections.Generic;
using System.Linq;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;
using _Microsoft.Android.Resource.Designer;
using AndroidX.RecyclerView.Widget;
using Android.App;
using static Android.Content.ClipboardManager;
using Android.Content;

namespace LantaTec
{
    public class NotificationsAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter
    {
        public List<remoteNotification> notifications;

        public NotificationsAdapter(List<remoteNotification> items)
        {
            // Keeps its own copy sorted newest first. Later changes to the caller's list are not
            // seen, and positions follow the sorted order.
            notifications = items.OrderByDescending(x => x.NotifDate).ToList();
            
        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.notificheitem, parent, false);
            AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder viewHolder = new NotificationsViewHolder(itemView);
            return viewHolder;
        }

        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var potobj = notifications[position];
            NotificationsViewHolder potObject = holder as NotificationsViewHolder;
            // Letto equal to "1" marks the notification as read and hides the unread mark.
            // Invisible keeps its space, so the rows stay aligned.
            potObject.ImgRead.Visibility = potobj.Letto == "1" ? ViewStates.Invisible : ViewStates.Visible;
            potObject.Body.Text = potobj.TestoNotifica;

            // Uses the default ToString format of NotifDate.
            potObject.Date.Text = potobj.NotifDate.ToString();

        }

        public override int ItemCount => notifications.Count;
    }
}
