// Stand-in for the PalmTree external-storage plug-in, which is not served: only the namespace
// that the app's using lines name. No member of it is used by the app.
namespace PalmTree.Plugins.ExternalStorage { }
