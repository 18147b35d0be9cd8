/*
 * Lists plant types and routes the user's pick. The boolean argument "solo_domotica" selects the
 * mode. The default mode shows a home-automation entry (id "-1") plus types "2" and "3", and the
 * domotica mode shows types "0" and "1". Each option is a dictionary of id, nome and immagine
 * handed to NuovoImpiantoAdapter, which reports taps by position through iOnClickItemListener.
 * Picking "-1" pushes a new copy of this fragment in domotica mode, "3" opens the IoT wizard, and
 * any other id opens the password form. Every route is added to the back stack.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.RecyclerView.Widget;


namespace LantaTec.Fragments
{
	public class NuovoImpiantoFragment : Fragment, iOnClickItemListener
	{

		// hold a reference to our recyclerview
		LinearLayoutManager mLayoutManager;
		RecyclerView table;
		NuovoImpiantoAdapter resourceAdapter;

		/// <summary>
		/// The list index equals the adapter position that OnClickItem receives as Tag.
		/// </summary>
		List<Dictionary<String, String>> options;

		public override void OnCreate(Android.OS.Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);
		}

		public override void OnResume()
		{
			base.OnResume();

			GlobalValues.mainVC.ShowBack(true);
			GlobalValues.mainVC.ShowNuovoImpianto();

		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Android.OS.Bundle savedInstanceState)
		{            
			var view = inflater.Inflate(Resource.Layout.NuovoImpiantoFragment, container, false);

			bool solo_domotica = false;
			// With no arguments, as on the first opening, the default mode is used.
			if (this.Arguments != null)
			{
				solo_domotica = this.Arguments.GetBoolean("solo_domotica");
			}

			// selezione tipo nuovo impianto
			TextView txtTitolo = view.FindViewById<TextView>(Resource.Id.selezione_tipo_nuovo_impianto_titolo);

			options = new List<Dictionary<String, String>>();

			if (solo_domotica)
			{
				txtTitolo.Text = Resources.GetString(Resource.String.NUOVOIMPIANTO_INFO_2);

				Dictionary<String, String> item1 = new Dictionary<String, String>();
				item1.Add("id", "0");
				item1.Add("nome", Resources.GetString(Resource.String.TYPE_0));
				item1.Add("immagine", "impianto_tipo_0");
				options.Add(item1);

				Dictionary<String, String> item2 = new Dictionary<String, String>();
				item2.Add("id", "1");
				item2.Add("nome", Resources.GetString(Resource.String.TYPE_1));
				item2.Add("immagine", "impianto_tipo_1");
				options.Add(item2);

			}
			else
			{
				txtTitolo.Text = Resources.GetString(Resource.String.NUOVOIMPIANTO_INFO_1);

				Dictionary<String, String> item1 = new Dictionary<String, String>();
				item1.Add("id", "-1");
				item1.Add("nome", Resources.GetString(Resource.String.TYPE_DOMOTICA));
				item1.Add("immagine", "impianto_tipo_0");
				options.Add(item1);

				Dictionary<String, String> item2 = new Dictionary<String, String>();
				item2.Add("id", "2");
				item2.Add("nome", Resources.GetString(Resource.String.TYPE_2));
				item2.Add("immagine", "impianto_tipo_2");
				options.Add(item2);

				Dictionary<String, String> item3 = new Dictionary<String, String>();
				item3.Add("id", "3");
				item3.Add("nome", Resources.GetString(Resource.String.TYPE_3));
				item3.Add("immagine", "impianto_tipo_3");
				options.Add(item3);
			}




			mLayoutManager = new LinearLayoutManager(Activity);
			table = view.FindViewById<RecyclerView>(Resource.Id.nuovoimpianto_tipologie_list);
			table.SetLayoutManager(mLayoutManager);


			resourceAdapter = new NuovoImpiantoAdapter(options, this);
			table.SetAdapter(resourceAdapter);


			// The adapter is already attached, so this posted refresh only asks the list to rebind
			// its current items.
			Activity.RunOnUiThread(() =>
			{
				resourceAdapter.NotifyDataSetChanged();
			});






			return view;
		}

		/// <summary>
		/// Long presses are ignored.
		/// </summary>
		public void OnLongClickItem(int Tag)
		{
		}

		/// <summary>
		/// Tag must be a valid index into options; a position outside the list throws
		/// ArgumentOutOfRangeException.
		/// </summary>
		public void OnClickItem(int Tag)
		{

			// In the default mode, Tag 0 is "-1" and reopens this screen, Tag 2 is "3" and opens
			// the wizard, and Tag 1 is "2". Tag 1 opens the password form with ("2", the TYPE_2
			// text, "impianto_tipo_2").
			if ( options[Tag]["id"] == "-1" )
			{
				//  chiama nuovo impianto domotica
				FragmentTransaction fragTrans = this.FragmentManager.BeginTransaction();
				NuovoImpiantoFragment fragment = new NuovoImpiantoFragment();
				Android.OS.Bundle bundle = new Android.OS.Bundle();
				bundle.PutBoolean("solo_domotica", true);
				fragment.Arguments = bundle;
				fragTrans.Replace(Resource.Id.content_frame, fragment);
				fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
				fragTrans.AddToBackStack(null);
				fragTrans.Commit();
			}
			else if ( options[Tag]["id"] == "3")
			{
				//  procedura per impostare iot
				NuovoImpiantoIOT(null);
			}
			else
			{   // chiama passaggio dati conferma
				FragmentTransaction fragTrans = this.FragmentManager.BeginTransaction();
				NuovoImpiantoPasswordFragment fragment = new NuovoImpiantoPasswordFragment(options[Tag]["id"], options[Tag]["nome"], options[Tag]["immagine"]);

				fragTrans.Replace(Resource.Id.content_frame, fragment);
				fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
				fragTrans.AddToBackStack(null);
				fragTrans.Commit();

			}
		}


		/// <summary>
		/// Opens WizardIOT with no device and the given name; the call from OnClickItem passes
		/// null.
		/// </summary>
		public void NuovoImpiantoIOT(string NomeImpianto)
		{
			FragmentTransaction fragTrans = this.FragmentManager.BeginTransaction();
			var fragment = new WizardIOT(device: null, NomeImpianto);
			fragTrans.Replace(Resource.Id.content_frame, fragment);
			fragTrans.SetTransition(FragmentTransaction.TransitFragmentFade);
			fragTrans.AddToBackStack(null);
			fragTrans.Commit();
		}




	}
}
