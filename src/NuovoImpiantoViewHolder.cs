using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.ConstraintLayout.Widget;
using LantaTec.ServiceClasses;

namespace LantaTec
{
    /// <summary>
    /// Holds the views of one system-type row; PanelContainer takes the enabled or disabled
    /// background.
    /// </summary>
    public partial class NuovoImpiantoViewHolder : AndroidX.RecyclerView.Widget.RecyclerView.ViewHolder
    {
    }
}
