/*
 * Hands a list of `TabularModel` rows and a `Context` to subscribers. `Add` wraps them in
 * `TabularDataEventArgs` and raises `DataUpdated` synchronously on the calling thread. With no
 * subscriber the data is dropped. `TabularModel` holds every field of a row, including its JSON
 * and geometry, as strings.
 */
using Android.Content;
using System;
using System.Collections.Generic;


namespace SolvaLin.Droid.Class
{
    public class TabularDataEventArgs : EventArgs
    {
        public List<TabularModel> Data { get; set; }
        public Context Context { get; set; }
    }

    public class TabularModel
    {
        public string Json { get; set; }
        public string AssetID { get; set; }
        public string Class { get; set; }
        public string XSP { get; set; }
        public string Material { get; set; }
        public string Condition { get; set; }
        public string Defects { get; set; }
        public string Geom { get; set; }
    }

    public class TabularCellData
    {
        public TabularCellData()
        { }

        public void Add(List<TabularModel> data, Context context)
        {
            var args = new TabularDataEventArgs();
            args.Data = data;
            args.Context = context;

            OnDataReceived(args);
        }

        /// <summary>
        /// Protected virtual, so a subclass can change how `DataUpdated` is raised.
        /// </summary>
        protected virtual void OnDataReceived(TabularDataEventArgs e)
        {
            // Copying to a local means an unsubscribe between the null check and the call cannot
            // leave a null delegate.
            var handler = DataUpdated;
            //raise the event
            if (handler != null)
            {
                handler(this, e);
            }
        }

        public event EventHandler<TabularDataEventArgs> DataUpdated;
    }
}
