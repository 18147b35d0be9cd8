using AndroidX.RecyclerView.Widget;
using Android.Views;
using Android.Widget;

namespace LantaTec
{
	/// <summary>
	/// Holder for a log row. The layout must contain txtbody.
	/// </summary>
	public partial class LogViewHolder : RecyclerView.ViewHolder
	{
	}
}
