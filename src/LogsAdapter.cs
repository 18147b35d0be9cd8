/*
 * Shows a list of log lines in a RecyclerView, one logsitem row per string. OnCreateViewHolder
 * wraps each inflated row in a LogViewHolder, and OnBindViewHolder copies the string at that
 * position into its Body.
 */
using System.Collections.Generic;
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
    public class LogsAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter
    {
        public List<string> lines;

        public LogsAdapter(List<string> items)
        {
            // The caller's list is kept by reference, so ItemCount follows its current size.
            lines = items;
            
        }

        public override AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.logsitem, parent, false);
            return new LogViewHolder(itemView);
        }

        public override void OnBindViewHolder(AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder holder, int position)
        {
            var line = lines[position];
            // The holder always comes from OnCreateViewHolder above, so the cast yields a
            // LogViewHolder.
            LogViewHolder logViewHolder = holder as LogViewHolder;
            logViewHolder.Body.Text = line;
        }

        public override int ItemCount => lines.Count;
    }
}
