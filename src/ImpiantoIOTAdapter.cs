/*
 * Shows the devices found by a scan as rows with a name and an "IP: … Mac:…" line. Taps and long
 * presses are reported to the two listeners given at construction, by row position.
 */
using System.Collections.Generic;

using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using static AndroidX.RecyclerView.Widget.RecyclerView;
using Android.Graphics;
using Android.Content;
using Android.App;
using AndroidX.AppCompat.App;

namespace LantaTec
{
	public class ImpiantoIOTAdapter : AndroidX.RecyclerView.Widget.RecyclerView.Adapter, View.IOnClickListener, View.IOnLongClickListener
	{
		public List<UDPReponse> impianti;
		public iOnClickItemListener listener;
		public iOnLongClickItemListener listener_long;

		public ImpiantoIOTAdapter(List<UDPReponse> items, iOnClickItemListener _listener, iOnLongClickItemListener _listener_long)
		{
			this.impianti = items;
			this.listener_long = _listener_long;
			this.listener = _listener;
		}


		public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
		{
			//inflamos la vista con nuestro Layout.xml y se creael viewHolder y se retorna
			//el viewHolder se completa con el metodo OnBindViewHolder
			View itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.cell_wizzard_rnvap, parent, false);
			return new WizardImpiantoDialogHolder(itemView);
		}

		public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
		{
			UDPReponse impianto = this.impianti[position];

			//casteamos el viewHolder
			var vh = holder as WizardImpiantoDialogHolder;
			vh.Nome.Text = impianto.nome;

			vh.Info.Text = "IP: " + impianto.ip_address + " Mac:" + impianto.mac;

			//Esto permite hacer click en la fila
			vh.ItemView.SetOnClickListener(this);
			// The position is stored when the row is bound; OnClick casts it back to int and
			// leaves the list lookup to the listener.
			vh.ItemView.Tag = position;
		}

		public override int ItemCount
		{
			get { return this.impianti.Count; }
		}

		public void OnClick(View v)
		{
			this.listener.OnClickItem((int)v.Tag);
		}

		public bool OnLongClick(View v)
		{
			// Same position tag as OnClick; returning true consumes the long press so no click
			// follows it.
			this.listener_long.OnLongClickItem((int)v.Tag);
			return true;
		}

	}
}
