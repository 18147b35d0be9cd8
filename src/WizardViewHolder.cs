using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    /// <summary>
    /// Holds the views of one wizard row, looked up once per holder. Check is the identify button
    /// and ChkSelected is the selection box.
    /// </summary>
    public partial class WizardViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
    }
}
