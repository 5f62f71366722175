// Resource ids as aapt gives them to the files under Resources/; Xamarin.Android writes this file.
[assembly: global::Android.Runtime.ResourceDesignerAttribute("WelsaNor.Droid.Resource", IsApplication=true)]

namespace WelsaNor.Droid
{
	public partial class Resource
	{
		public partial class Drawable
		{
			public const int logo = 2130837504;
		}

		public partial class Id
		{
			public const int container = 2131099652;
			public const int drawerLayout = 2131099649;
			public const int homeButton = 2131099651;
			public const int nav_blindspots_item = 2131099660;
			public const int nav_driveby_item = 2131099658;
			public const int nav_events_item = 2131099659;
			public const int nav_feedback_item = 2131099665;
			public const int nav_friends_item = 2131099656;
			public const int nav_garage_item = 2131099655;
			public const int nav_help_item = 2131099664;
			public const int nav_home_item = 2131099654;
			public const int nav_logout_item = 2131099663;
			public const int nav_map_item = 2131099657;
			public const int nav_profile_item = 2131099662;
			public const int nav_rewards_item = 2131099661;
			public const int navigationView = 2131099653;
			public const int toolbar = 2131099650;
			public const int webView = 2131099648;
		}

		public partial class Layout
		{
			public const int home_fragment = 2130903040;
			public const int main = 2130903041;
		}

		public partial class Menu
		{
			public const int NavMenu = 2131034112;
		}

		public partial class String
		{
			public const int botToolbarTitle = 2130968576;
			public const int closeDrawerString = 2130968578;
			public const int openDrawerString = 2130968577;
		}
	}
}
