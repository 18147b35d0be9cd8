/*
 * Lists remote notifications newest first in a RecyclerView. The constructor keeps a date-sorted
 * copy of the given list. Each bound row shows the notification text, its date and an unread
 * marker, which is hidden when the Letto field is "1".
 */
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
using Android.Content;

namespace LantaTec
{
    public class NotificationsAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter
    {
        public List<remoteNotification> notifications;

        public NotificationsAdapter(List<remoteNotification> items)
        {
            // OrderByDescending followed by ToList builds a new list, so later changes to the
            // caller's list do not appear here. Dates d1 < d2 < d3 are shown as d3, d2, d1.
            notifications = items.OrderByDescending(x => x.NotifDate).ToList();
            
        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.notificheitem, parent, false);
            return new NotificationsViewHolder(itemView);
        }

        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var notification = notifications[position];
            NotificationsViewHolder notificationHolder = holder as NotificationsViewHolder;
            // Set on every bind, so a recycled row never keeps the previous marker state. Any
            // value other than "1" shows the marker.
            notificationHolder.ImgRead.Visibility = notification.Letto == "1" ? ViewStates.Invisible : ViewStates.Visible;
            notificationHolder.Body.Text = notification.TestoNotifica;

            // The date is shown with its default ToString formatting.
            notificationHolder.Date.Text = notification.NotifDate.ToString();

        }

        public override int ItemCount => notifications.Count;
    }
}
