using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
	/// <summary>
	/// Holder for a log row. The layout must contain logtext.
	/// </summary>
	public class LogViewHolder : RecyclerView.ViewHolder
	{
		public TextView Body { get; private set; }

		public LogViewHolder(View itemView) : base(itemView)
		{
			Body = itemView.FindViewById<TextView>(Resource.Id.logtext);
		}
	}
}
