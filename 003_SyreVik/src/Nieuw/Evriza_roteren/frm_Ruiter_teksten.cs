/*
 * Holds process-wide static properties with no logic; every reader and writer shares one set of
 * values, which stay null or zero until assigned.
 */
namespace SyreVik
{
	//-----Statische Var.
	public class AppUiState
	{
		public static int fromtab {get; set;}

		public static int Tabindex {get; set;}

		public static string cur_land {get; set;}

		public static string f2_title { get; set; }

		public static string f2_koop { get; set; }

		public static string f2_close { get; set; }

		public static string f2_regel1 { get; set; }

		public static string f2_regel2 { get; set; }
        public static string f2_regel3 { get; set; }

		public static string lic_status { get; set; }
	}
}
