using System;
using Android.Runtime;

namespace Java.Interop {

	internal class __TypeRegistrations {
		static string[] package_com_brimeto_mcs_gnssdirect_mappings;
		/// <summary>
		/// Cached so that repeated RegisterPackages calls reuse one delegate instead of allocating
		/// a new one.
		/// </summary>
		static Converter<string, Type> lookup_com_brimeto_mcs_gnssdirect_package_delegate;

		public static void RegisterPackages ()
		{
			var package_names = new string[] {
				"com/brimeto/mcs/gnssdirect",
			};
			// Paired by index with package_names, so each package's lookup method must sit at the
			// same position as its name.
			var lookup_methods = new Converter<string, Type> [] {
				lookup_com_brimeto_mcs_gnssdirect_package_delegate ?? (lookup_com_brimeto_mcs_gnssdirect_package_delegate = new Converter<string, Type> (lookup_com_brimeto_mcs_gnssdirect_package)),
			};
			TypeManager.RegisterPackages (package_names, lookup_methods);
		}

		static Type Lookup (string[] mappings, string javaType) {
			var type   = TypeManager.LookupTypeMapping (mappings, javaType);
			// A missing mapping yields null, and Type.GetType also returns null when the mapped
			// name cannot be loaded.
			return type == null ? null : global::System.Type.GetType (type);
		}

		static Type lookup_com_brimeto_mcs_gnssdirect_package (string klass)
		{
			// The table is built lazily on the first lookup; each entry is a Java class name and a
			// managed type name joined by a colon, with nested classes written with '$' and '/'.
			if (package_com_brimeto_mcs_gnssdirect_mappings == null) {
				package_com_brimeto_mcs_gnssdirect_mappings = new string[] {
					"com/brimeto/mcs/gnssdirect/IGNSSDirectService$Stub:Com.Brimeto.Mcs.Gnssdirect.GNSSDirectServiceStub",
					"com/brimeto/mcs/gnssdirect/IGNSSDirectService$Stub$Proxy:Com.Brimeto.Mcs.Gnssdirect.GNSSDirectServiceStub/Proxy",
				};
			}
			return Lookup (package_com_brimeto_mcs_gnssdirect_mappings, klass);
		}
	}
}
