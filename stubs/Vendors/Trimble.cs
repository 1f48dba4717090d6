// Stand-in for the Trimble GNSS SDK, which is not served: only the namespaces that the app's
// using lines name. No member of them is used by the app.
namespace Trimble.Ssi.Core.Portable.Logging { }
namespace Trimble.Ssi.Gnss { }
namespace Trimble.Ssi.GnssSpecialized.Droid { }
